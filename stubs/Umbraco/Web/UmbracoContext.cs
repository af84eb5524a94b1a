// Stand-in for the CMS host: the per-request context, its sign-in and the application that
// Global.asax inherits (start, Web API routes).
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Http;
using Umbraco.Core;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Services;
using Umbraco.Web.Mvc;
using Umbraco.Web.Security;

namespace Umbraco.Web
{
    public class UmbracoContext
    {
        private const string ItemKey = "Umbraco.Web.UmbracoContext";

        private UmbracoContext(HttpContextBase httpContext)
        {
            HttpContext = httpContext;
            Security = new WebSecurity(httpContext);
            ContentCache = new ContentCache();
        }

        /// <summary>
        /// The context of the current request; null outside a request.
        /// </summary>
        public static UmbracoContext Current
        {
            get
            {
                var http = System.Web.HttpContext.Current;
                if (http == null)
                    return null;
                var context = http.Items[ItemKey] as UmbracoContext;
                if (context == null)
                    http.Items[ItemKey] = context = new UmbracoContext(new HttpContextWrapper(http));
                return context;
            }
        }

        public HttpContextBase HttpContext { get; private set; }

        public WebSecurity Security { get; private set; }

        public ContentCache ContentCache { get; private set; }

        public bool IsDebug
        {
            get { return HttpContext.IsDebuggingEnabled; }
        }
    }

    public class ContentCache
    {
        /// <summary>
        /// True when the site has a document that is not in the recycle bin.
        /// </summary>
        public bool HasContent()
        {
            var database = ApplicationContext.Current.DatabaseContext.Database;
            return database.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoNode WHERE nodeObjectType = @0 AND trashed = 0", ContentService.NodeObjectType) > 0;
        }
    }

    /// <summary>
    /// The host's web boot manager; the project only reads its assembly.
    /// </summary>
    public class WebBootManager
    {
    }

    /// <summary>
    /// The site's application (Global.asax): the host's start, then the Web API routes
    /// umbraco/api/{controller}/{action}, umbraco/backoffice/api/{controller}/{action} and
    /// umbraco/{area}/{controller}/{action} for a [PluginController(area)].
    /// </summary>
    public class UmbracoApplication : UmbracoApplicationBase
    {
        protected override void OnApplicationStarting(ApplicationContext context)
        {
            GlobalConfiguration.Configure(config =>
            {
                var areas = System.Web.Compilation.BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                    .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                    .Select(t => t.GetCustomAttribute<PluginControllerAttribute>(false))
                    .Where(a => a != null).Select(a => a.AreaName).Distinct();
                foreach (var area in areas)
                    config.Routes.MapHttpRoute("umbraco-" + area, "umbraco/" + area + "/{controller}/{action}");
                config.Routes.MapHttpRoute("umbraco-backoffice-api", "umbraco/backoffice/api/{controller}/{action}");
                config.Routes.MapHttpRoute("umbraco-api", "umbraco/api/{controller}/{action}");
            });
        }
    }
}

namespace Umbraco.Web.Security
{
    /// <summary>
    /// The stand-in's sign-in: the backoffice user is the one named by the request's HTTP Basic
    /// credentials (login:password), an enabled row of umbracoUser whose userPassword is that
    /// password as stored; PerformLogin signs a user in for the rest of the request.
    /// </summary>
    public class WebSecurity
    {
        private const string UserKey = "Umbraco.Web.Security.CurrentUser";
        private readonly HttpContextBase _httpContext;

        public WebSecurity(HttpContextBase httpContext)
        {
            _httpContext = httpContext;
        }

        public IUser CurrentUser
        {
            get
            {
                if (_httpContext.Items.Contains(UserKey))
                    return (IUser)_httpContext.Items[UserKey];
                IUser user = null;
                AuthenticationHeaderValue header;
                if (AuthenticationHeaderValue.TryParse(_httpContext.Request.Headers["Authorization"], out header)
                    && header.Scheme == "Basic" && header.Parameter != null)
                {
                    var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(new[] { ':' }, 2);
                    if (credentials.Length == 2 && ValidateBackOfficeCredentials(credentials[0], credentials[1]))
                        user = ApplicationContext.Current.Services.UserService.GetByUsername(credentials[0]);
                }
                _httpContext.Items[UserKey] = user;
                return user;
            }
        }

        public int GetUserId()
        {
            var user = CurrentUser;
            return user == null ? -1 : user.Id;
        }

        public bool ValidateBackOfficeCredentials(string username, string password)
        {
            return ApplicationContext.Current.Services.UserService.ValidateCredentials(username, password);
        }

        public void PerformLogin(IUser user)
        {
            _httpContext.Items[UserKey] = user;
        }
    }
}
