/*
 * Exposes two POST endpoints that start a restore of this site, answered only for local requests
 * while the content cache is empty. Each builds its Courier tasks in order, wraps them in one
 * SequentialRevisionTaskList, queues it on the shared TaskManager and returns a TaskStatus
 * snapshot at once. RestoreWebSite queues file validation, the default pre-deployment tasks and an
 * extraction. PullRemoteContent checks back-office credentials first, then queues validation and a
 * download from the environment resolved from the request host.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Torrinex.CacheHandler.UI.Attributes;
using Torrinex.CacheHandler.UI.ExtensionMethods;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Managers;
using Torrinex.CacheHandler.Messaging;
using Torrinex.CacheHandler.Tasks;
using Torrinex.CacheHandler.UI.Models;
using Umbraco.Core.Models.EntityBase;
using Umbraco.Core.Models.Membership;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Interfaces;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Courier.Core.Tasks;
using Umbraco.Courier.RepositoryProviders;
using Umbraco.Web;
using Umbraco.Web.WebApi;
using TaskManager = Umbraco.Courier.Core.TaskManager;

namespace Torrinex.CacheHandler.UI.Controllers
{
    [JsonOnlyConfiguration]
    [LocalRequestAuthorize]
    public class LocalRestoreController : UmbracoApiController
    {
        private readonly IFileSystem _fileSystem;
        private readonly IMessagingService _messagingService;

        /// <summary>
        /// Lets a derived class supply the file system and messaging service; the public
        /// constructor takes both from ActivationManager.
        /// </summary>
        protected LocalRestoreController(IFileSystem fileSystem, IMessagingService messagingService)
        {
            _fileSystem = fileSystem;
            _messagingService = messagingService;
        }

        public LocalRestoreController()
        {
            _fileSystem = ActivationManager.FileSystem;
            _messagingService = ActivationManager.MessagingService;
        }

        [HttpPost]
        public TaskStatus RestoreWebSite()
        {
            var ctx = new ExecutionContext();
            var restoreHelper = new RestoreHelper(_fileSystem);

            var provider = RepositoryProviderCollection.Instance.GetDefault(ctx);
            var sourceRepo = new Umbraco.Courier.Core.Repository(provider);
            // Source and target both wrap the default provider of this context, so no remote
            // repository takes part in this restore.
            var targetRepo = new Umbraco.Courier.Core.Repository(RepositoryProviderCollection.Instance.GetDefault(ctx));

            var tasklist = new List<IRevisionTask>();
            var validationTask = new CourierFileValidationTask(ctx, sourceRepo, targetRepo, _fileSystem, _messagingService);
            tasklist.Add(validationTask);

            // Pre-deployment tasks run between validation and extraction and receive the absolute
            // data folder path.
            var preDeploymentTasks = TaskHelper.CreateDefaultPreDeploymentTasks(ctx, sourceRepo, targetRepo, _fileSystem.AbsoluteDataFolderPath);
            foreach (var revisionTask in preDeploymentTasks)
            {
                tasklist.Add(revisionTask);
            }

            var extractionTask = restoreHelper.CreateRestoreWebSiteTask(ctx);
            tasklist.Add(extractionTask);

            var summarizedTasks = new SequentialRevisionTaskList(tasklist);
            TaskManager.Instance.Add(summarizedTasks);

            // Complete is true only when the task has a Completed time and its completed items
            // equal its total, so a task still running reports Complete as false.
            return DeploymentHelper.ItaskToTask(summarizedTasks);
        }

        [HttpPost]
        public TaskStatus PullRemoteContent(RestoreAuthentication model)
        {
            var userId = 0;
            IUser user;
            // Failed credentials end the request with a validation error before any task is built;
            // on success the user is logged in and its Id goes to the download task.
            if ((Security.ValidateBackOfficeCredentials(model.Login, model.Password)))
            {
                user = Services.UserService.GetByUsername(model.Login);
                userId = user.Id;
                Security.PerformLogin(user);
            }
            else
            {
                throw new HttpResponseException(
                    Request.CreateValidationErrorResponse("User could not validate"));
            }

            // The host and port of this request pick the source: its pull environment if
            // configured, else the next environment, else an empty URL.
            var authority = Request.RequestUri.Authority;
            var restoreHelper = new RestoreHelper(_fileSystem);
            var ctx = new ExecutionContext();

            var provider = RepositoryProviderCollection.Instance.GetDefault(ctx);
            var sourceRepo = new Umbraco.Courier.Core.Repository(provider);
            var targetRepo = new Umbraco.Courier.Core.Repository(RepositoryProviderCollection.Instance.GetDefault(ctx));

            var tasklist = new List<IRevisionTask>();
            var validationTask = new CourierFileValidationTask(ctx, sourceRepo, targetRepo, _fileSystem, _messagingService);
            tasklist.Add(validationTask);

            var downloadTask = restoreHelper.CreateDownloadFromRemoteTask(userId, authority, ctx);
            tasklist.Add(downloadTask);

            var summarizedTasks = new SequentialRevisionTaskList(tasklist);
            TaskManager.Instance.Add(summarizedTasks);

            return DeploymentHelper.ItaskToTask(summarizedTasks);
        }
    }


    internal class LocalRequestAuthorizeAttribute : AuthorizeAttribute
    {
        protected override bool IsAuthorized(System.Web.Http.Controllers.HttpActionContext actionContext)
        {

            // Requests the host does not mark as local are refused.
            if (!ExtensionMethods.HttpRequestMessageExtensions.IsLocal(actionContext.Request))
            {
                return false;
            }

            // Once the content cache holds any content the endpoints are refused, so a restore can
            // only start on a site with an empty cache.
            if (UmbracoContext.Current.ContentCache.HasContent())
            {
                return false;
            }

            return true;
        }
    }
}
