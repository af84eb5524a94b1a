// Stand-in for the CMS host: the Web API controller bases, attributes and install models that
// the project's controllers use.
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using Umbraco.Core;
using Umbraco.Core.Services;
using Umbraco.Web.Security;
using Umbraco.Web.WebApi.Filters;

namespace Umbraco.Web.WebApi
{
    public abstract class UmbracoApiController : ApiController
    {
        public UmbracoContext UmbracoContext
        {
            get { return UmbracoContext.Current; }
        }

        public WebSecurity Security
        {
            get { return UmbracoContext.Security; }
        }

        public ServiceContext Services
        {
            get { return ApplicationContext.Current.Services; }
        }
    }

    /// <summary>
    /// Only a request that carries a backoffice user gets through.
    /// </summary>
    [UmbracoBackOfficeAuthorize]
    public abstract class UmbracoAuthorizedApiController : UmbracoApiController
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class IsBackOfficeAttribute : Attribute
    {
    }

    public static class HttpRequestMessageExtensions
    {
        /// <summary>
        /// A 400 response that carries the value as JSON.
        /// </summary>
        public static HttpResponseMessage CreateValidationErrorResponse<T>(this HttpRequestMessage request, T value)
        {
            // Umbraco's version also adds an X-Status-Reason header of "Validation failed". This
            // stub sends only the 400 and its body.
            return request.CreateResponse(HttpStatusCode.BadRequest, value);
        }
    }
}

namespace Umbraco.Web.WebApi.Filters
{
    public class UmbracoBackOfficeAuthorizeAttribute : AuthorizeAttribute
    {
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            return UmbracoContext.Current != null && UmbracoContext.Current.Security.CurrentUser != null;
        }
    }
}

namespace Umbraco.Web.Mvc
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginControllerAttribute : Attribute
    {
        public PluginControllerAttribute(string areaName)
        {
            AreaName = areaName;
        }

        public string AreaName { get; private set; }
    }
}

namespace Umbraco.Web.Install.Models
{
    using System.Collections.Generic;

    public class InstallSetupStep
    {
        public string Name { get; set; }
        public string View { get; set; }
        public int ServerOrder { get; set; }
    }

    public class InstallSetup
    {
        public InstallSetup()
        {
            InstallId = Guid.NewGuid();
            Steps = new List<InstallSetupStep>();
        }

        public Guid InstallId { get; set; }
        public List<InstallSetupStep> Steps { get; set; }
    }

    public class InstallInstructions
    {
        public IDictionary<string, object> Instructions { get; set; }
        public Guid InstallId { get; set; }
    }

    public class InstallProgressResultModel
    {
        public InstallProgressResultModel(bool processComplete, string stepCompleted, string nextStep, string view = null, object viewModel = null)
        {
            ProcessComplete = processComplete;
            StepCompleted = stepCompleted;
            NextStep = nextStep;
            View = view;
            ViewModel = viewModel;
        }

        public bool ProcessComplete { get; set; }
        public string StepCompleted { get; set; }
        public string NextStep { get; set; }
        public string View { get; set; }
        public object ViewModel { get; set; }
    }
}
