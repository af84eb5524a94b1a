// Stand-in for the deployment engine: the minor version upgrade of the host. The site is at the
// version in `umbracoConfigurationStatus`; the host's assemblies are at Umbraco.Core's version.
using System;
using System.Linq;
using System.Web.Configuration;
using System.Web.Http;
using System.Web.Http.Controllers;
using Umbraco.Core.Configuration;
using Umbraco.Web;
using Umbraco.Web.Install.Models;

namespace Umbraco.Courier.Persistence.Upgrades
{
    public class UpgradeStepError
    {
        public string StepName { get; set; }
        public string View { get; set; }
        public string Message { get; set; }
    }

    public class UpgradeException
    {
        public string View { get; set; }
        public object ViewModel { get; set; }
        public string Message { get; set; }
    }

    public class UpgradeResult
    {
        public InstallProgressResultModel Model { get; set; }
        public UpgradeStepError Error { get; set; }
        public UpgradeException Exception { get; set; }
    }

    public class UmbracoCoreUpgrader
    {
        public const string StepName = "UmbracoVersion";

        private readonly UmbracoContext _context;

        public UmbracoCoreUpgrader(UmbracoContext context)
        {
            _context = context;
        }

        public static Version HostVersion
        {
            get { return typeof(UmbracoVersion).Assembly.GetName().Version; }
        }

        /// <summary>
        /// One step when the site is behind the host's version, none otherwise.
        /// </summary>
        public InstallSetup GetUpgradeSteps()
        {
            var setup = new InstallSetup();
            var current = UmbracoVersion.Current;
            if (current == null || Normalize(current) < Normalize(HostVersion))
                setup.Steps.Add(new InstallSetupStep { Name = StepName, View = "version", ServerOrder = 0 });
            return setup;
        }

        /// <summary>
        /// Records the host's version as the site's; a site ahead of the host is an error.
        /// </summary>
        public UpgradeResult PerformUpgrade(InstallInstructions instructions)
        {
            var current = UmbracoVersion.Current;
            if (current != null && Normalize(current) > Normalize(HostVersion))
            {
                return new UpgradeResult
                {
                    Error = new UpgradeStepError { StepName = StepName, View = "version", Message = string.Format("The site is at {0}, ahead of the host's {1}", current, HostVersion.ToString(3)) }
                };
            }
            try
            {
                var config = WebConfigurationManager.OpenWebConfiguration(_context.HttpContext.Request.ApplicationPath);
                config.AppSettings.Settings.Remove("umbracoConfigurationStatus");
                config.AppSettings.Settings.Add("umbracoConfigurationStatus", HostVersion.ToString(3));
                config.Save();
                return new UpgradeResult { Model = new InstallProgressResultModel(true, StepName, string.Empty) };
            }
            catch (Exception ex)
            {
                return new UpgradeResult { Exception = new UpgradeException { View = "error", ViewModel = ex.GetType().Name, Message = ex.Message } };
            }
        }

        private static Version Normalize(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
        }
    }

    /// <summary>
    /// Only a signed-in backoffice user may upgrade.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AuthorizeUpgradeAttribute : AuthorizeAttribute
    {
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            return UmbracoContext.Current != null && UmbracoContext.Current.Security.CurrentUser != null;
        }
    }
}
