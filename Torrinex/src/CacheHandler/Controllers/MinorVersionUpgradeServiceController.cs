using System;
using System.Net.Http;
using System.Web.Http;
using Torrinex.CacheHandler.FileSystems;
using Umbraco.Courier.Persistence.Upgrades;
using Umbraco.Web;
using Umbraco.Web.Install.Models;
using Umbraco.Web.Mvc;
using Umbraco.Web.WebApi;

namespace Torrinex.CacheHandler.Controllers
{
    /// <summary>
    /// This API controller is used to perform the Courier minor version upgrade.
    /// </summary>
    [PluginController("Upgrades")]
    [AuthorizeUpgrade]
    public class MinorVersionUpgradeServiceController : UmbracoApiController
    {
        private readonly IFileSystem _fileSystem;
        private readonly UmbracoCoreUpgrader _umbracoCoreUpgrader;


        public MinorVersionUpgradeServiceController()
            : this(UmbracoContext.Current)
        {}

        public MinorVersionUpgradeServiceController(UmbracoContext umbracoContext)
        {
            // Fails at construction because the upgrader needs a live context.
            if (umbracoContext == null)
            {
                throw new ArgumentNullException("umbracoContext");
            }

            _umbracoCoreUpgrader = new UmbracoCoreUpgrader(umbracoContext);
            _fileSystem = new FileSystem(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Returns the upgrade steps.
        /// </summary>
        public InstallSetup GetUpgradeSteps()
        {
            return _umbracoCoreUpgrader.GetUpgradeSteps();
        }

        /// <summary>
        /// This will perform the upgrade with the specified settings provided
        /// An exception is thrown if there is an error performing the upgrade. This is because we only return
        /// a positive status if the upgrade works, otherwise the UI will think it is working.
        /// The exception that is throw though should already contain friendly information for what the error was
        /// it will contain no inner exceptions and the message will be formatted.
        /// </summary>
        public InstallProgressResultModel PostPerformUpgrade(InstallInstructions installModel)
        {
            if (installModel == null)
            {
                throw new ArgumentNullException("installModel");
            }
            
            // Failures come back inside the result rather than as thrown exceptions, so both the
            // Exception and Error fields must be checked before the model is returned.
            var result = _umbracoCoreUpgrader.PerformUpgrade(installModel);
            
            if (result.Exception != null)
            {
                // Thrown as a validation error response so the installer UI shows the failing view
                // and message instead of treating the step as done.
                throw new HttpResponseException(Request.CreateValidationErrorResponse(new
                {
                    view = result.Exception.View,
                    viewModel = (object)result.Exception.ViewModel,
                    message = result.Exception.Message
                }));
            }

            // A step error carries the step name, which lets the UI point at the step that failed.
            if (result.Error != null)
            {
                throw new HttpResponseException(Request.CreateValidationErrorResponse(new
                {
                    stepId = result.Error.StepName,
                    view = result.Error.View,
                    message = result.Error.Message
                }));
            }

            return result.Model;
        }

    }
}
