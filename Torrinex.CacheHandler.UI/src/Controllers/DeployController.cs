/*
 * Exposes back-office Web API actions that queue content into deployment manifests, package and
 * deploy those queues to a target environment, pull and restore remote content, and report on the
 * background tasks doing that work. A queue is a revision manifest stored under the Courier
 * revisions path, in a folder named from a queue id. The default queue id comes from the current
 * user, while a packaged request gets a fresh Guid. The packaging, deploy, pull and restore
 * actions each build one task or a SequentialRevisionTaskList, add it to the shared TaskManager
 * and return its first status. Callers then poll TaskStatus or CurrentTaskStatus, which check the
 * manager's current tasks before its processed ones and turn a recorded exception into an error
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Managers;
using Torrinex.CacheHandler.Messaging;
using Torrinex.CacheHandler.Tasks;
using Torrinex.CacheHandler.UI.Attributes;
using Torrinex.CacheHandler.UI.Models;
using Torrinex.CacheHandler.UI.Settings;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Collections.Manifests;
using Umbraco.Courier.Core.Enums;
using Umbraco.Courier.Core.Extensions;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.Core.Interfaces;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Courier.Core.Serialization;
using Umbraco.Courier.Core.Storage;
using Umbraco.Courier.Core.Tasks;
using Umbraco.Core.IO;
using Umbraco.Courier.Core.Exceptions;
using Umbraco.Courier.Core.Common.Extensions;
using Umbraco.Web.WebApi;
using IFileSystem = Torrinex.CacheHandler.FileSystems.IFileSystem;
using TaskManager = Umbraco.Courier.Core.TaskManager;
using Item = Umbraco.Courier.Core.Collections.Manifests.Item;

namespace Torrinex.CacheHandler.UI.Controllers
{
    /// <summary>
    /// Besides the request, actions share only the injected file system, the messaging service and
    /// the default queue id, which is computed once for each controller instance.
    /// </summary>
    [JsonOnlyConfiguration]
    [IsBackOffice]
    public class DeployController : UmbracoAuthorizedApiController
    {
        /// <summary>
        /// Every queue folder and revision name starts with this prefix, and GetQueueFolderName
        /// appends the queue Guid in its default hyphenated form.
        /// </summary>
        private const string QueueFolderPrefix = "__default_";
        private readonly IFileSystem _fileSystem;
        private readonly IMessagingService _messagingService;
        /// <summary>
        /// Used when a request is not packaged or passes no queue id. It is built by converting the
        /// current user's id string with ToGuid, so the default queue belongs to the signed-in user
        /// and is not shared.
        /// </summary>
        private readonly Guid _defaultQueueId;

        /// <summary>
        /// Protected ctor for unit/integration test inheritence
        /// </summary>
        /// <param name="fileSystem"></param>
        protected DeployController(IFileSystem fileSystem, IMessagingService messagingService)
        {
            _fileSystem = fileSystem;
            _messagingService = messagingService;
            // The user id is read while the controller is built, so construction has to happen
            // inside an authenticated back-office request.
            _defaultQueueId = Security.GetUserId().ToString().ToGuid();
        }

        /// <summary>
        /// Parameterless constructor for Web API activation; it takes the file system and messaging
        /// service from ActivationManager.
        /// </summary>
        public DeployController()
            : this(ActivationManager.FileSystem, ActivationManager.MessagingService)
        {
        }

        /// <summary>
        /// Checks if there is a current deployment in progress for the current user, if there is it will throw an exception
        /// </summary>
        /// <param name="userId"></param>
        private void ValidateNoCurrentDeployment(int userId)
        {
            using (var executionContext = new ExecutionContext())
            {
                // The target repository is opened for this host and user only to ask whether its
                // provider already has an open session, and the using blocks dispose both it and
                // the context afterwards.
                using (var target = DeploymentHelper.GetTargetRepository(executionContext, Request.RequestUri.Authority, userId))
                {
                    try
                    {

                        if (target.Provider.HasOpenSession())
                        {
                            throw new HttpResponseException(CreatePrettyErrorMessage("There is a deployment in progress already, please retry your deployment in a minute or two"));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every exception raised here, including the in-progress
                        // HttpResponseException thrown above, is replaced by the result of
                        // GetFirstRealException before being rethrown.
                        var e = ex.GetFirstRealException();
                        throw e;
                    }
                }
            }

        }

        /// <summary>
        /// Adds one entity, or a whole provider for a negative RootId, to a queue manifest. With
        /// model.Package set, it uses a fresh queue and starts packaging it at once. Otherwise it
        /// adds to the user's default queue and returns a status that is already complete.
        /// </summary>
        [HttpPost]
        public TaskStatus AddToManifest(Deployment model)
        {
            if (model == null) throw new ArgumentNullException("model");

            // Old revision folders are pruned on every add, so abandoned queues and packages older
            // than three days do not build up.
            CleanupOldRevisions();

            // An empty provider id falls back to the document item provider.
            if (model.Provider == Guid.Empty)
	        {
                model.Provider = ItemProviderIds.documentItemProviderGuid;
	        }

            ItemIdentifier itemId;
            var name = string.Empty;
            // A negative RootId gives an empty item id, which makes the private AddToManifest set
            // IncludeAll for the provider. For example, RootId -1 with the document provider
            // queues every document.
            if (model.RootId < 0)
	        {
                //return root     
                itemId = new ItemIdentifier(string.Empty, model.Provider);
	        }
            else
	        {
                // The entity's Guid key becomes the manifest item id, and its name is stored with
                // the item.
                var typedEntity = Services.EntityService.Get(model.RootId, true);
                if (typedEntity == null)
                {
                    // An unknown id is a client error, so the request ends with a 400 response
                    // rather than an empty queue.
                    throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, "No entity found with id " + model.RootId));
                }
                itemId = new ItemIdentifier(typedEntity.Key.ToString(), model.Provider);
                name = typedEntity.Name;
	        }

            //add to manifest
            var queueId = model.Package ? Guid.NewGuid() : _defaultQueueId;

            // The default queue accumulates items across calls, while a packaged request's new
            // Guid always starts an empty manifest.
            var revisionManifest = AddToManifest(queueId, name, itemId, model.IncludeDescendants);

            //queue the request for packaging
            if (model.Package)
            {
                // When packaging, the live status of the PackagingTask queued under the same
                // queueId is returned instead of the synthetic complete status.
                return Package(queueId);
            }

            // Id carries the manifest's UniqueIdentifier, so the caller can refer to the queue it
            // just changed.
            return new TaskStatus
            {
                Done = 1,
                Total = 1,
                Complete = true,
                CurrentActivity = "Items added to manifest",
                Id = revisionManifest.UniqueIdentifier,
            };
        }

        /// <summary>
        /// Starts a background PackagingTask for the manifest of the given queue. It refuses while
        /// the target has an open session or when the queue no longer has a manifest.
        /// </summary>
        [HttpPost]
        public TaskStatus Package(Guid queueId)
        {
            if (UmbracoContext == null)
                throw new InvalidOperationException("No UmbracoContext");
            var user = UmbracoContext.Security.CurrentUser;
            if (user == null)
                throw new InvalidOperationException("No current user");
            ValidateNoCurrentDeployment(user.Id);

            var manifest = GetManifestImpl(queueId);
            // A null manifest means no revision exists under the queue's name, which is the case
            // after DeployQueue moves the folder or ClearQueue deletes it.
            if (manifest == null)
            {
                throw new HttpResponseException(CreatePrettyErrorMessage("The current queue was already processed, please re-queue the items and try again"));
            }

            var queueFolder = GetQueueFolderName(queueId);
            //Use the basic ctor since we don't want the context stored in HttpContext
            var executionContext = new ExecutionContext();

            // Both the local and the staging repository wrap the default repository provider of
            // this execution context.
            var localRepository = new Repository(RepositoryProviderCollection.Instance.GetDefault(executionContext));
            var stagingRepository = new Repository(RepositoryProviderCollection.Instance.GetDefault(executionContext));

            // The target repository is resolved from the request's host authority and the user id,
            // the same way ValidateNoCurrentDeployment resolves it.
            var targetRepository = DeploymentHelper.GetTargetRepository(executionContext, Request.RequestUri.Authority, user.Id);

            // The task is identified by the queue id, and it packages into the queue's own folder
            // using the manifest loaded above.
            var exportTask = new PackagingTask(executionContext, localRepository, stagingRepository, targetRepository, queueFolder, base.User)
            {
                DisableFormattedTaskDescription = true,
                Manifest = manifest,
                CopyResourcesToTempFolder = false,
                UniqueId = queueId
            };

            // The status returned below is a snapshot taken right after the task is handed to the
            // shared TaskManager.
            TaskManager.Instance.Add(exportTask);

            return DeploymentHelper.ItaskToTask(exportTask);
        }

        /// <summary>
        /// Reads a queue's queue.xml and returns its items that are not skipped, grouped by
        /// provider id. When instant compare is enabled, it also adds comparison results for items
        /// whose provider is not in the non-schema list.
        /// </summary>
        [HttpGet]
        public DeploymentManifest GetDeployment(Guid queueId)
        {
            var user = UmbracoContext.Security.CurrentUser;
            if (user == null)
                throw new InvalidOperationException("No current user");
            ValidateNoCurrentDeployment(user.Id);

            var queueFolderName = GetQueueFolderName(queueId);
            var queueFolder = GetQueueFolder(queueFolderName);

            var queueFilePath = GetQueueXmlFilePath(queueFolder);
            var xmlFile = IOHelper.MapPath(queueFilePath);
            // The check is on the mapped physical path; a missing file means the queue was never
            // packaged or is already gone, and it is answered with 400.
            if (!System.IO.File.Exists(xmlFile))
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, "No manifest found for the Id " + queueId));
            }

            var manifest = new DeploymentManifest();

            //get the items
            ItemIdentifierCollection items;
            using (var fs = System.IO.File.OpenRead(xmlFile))
            {
                // The stream is disposed right after deserializing, before any comparison opens a
                // session.
                items = Serializer.Deserialize<ItemIdentifierCollection>(fs);
            }

            //format to what the ui can understand
            var xItems = items.Where(x => x.Skipped == false).ToArray();
            // Two documents and one media item, for example, give two entries keyed by their
            // provider ids, with two items and one item.
            foreach (var grouping in xItems.GroupBy(x => x.ItemId.ProviderId))
            {
                manifest.Deployment.Add(grouping.Key, grouping);
            }

            // The comparison needs its own execution context, target and local repository, all
            // disposed when the block ends.
            if (Umbraco.Courier.Core.Settings.InstantCompareEnabled)
            {
                var userId = Security.GetUserId();
                using (var executionContext = new ExecutionContext())
                using (var target = DeploymentHelper.GetTargetRepository(executionContext, Request.RequestUri.Authority, userId))
                using (var local = new Repository(RepositoryProviderCollection.Instance.GetDefault(executionContext)))
                {
                    // CompareHelper receives the physical path of the queue folder as well as both
                    // providers.
                    var ch = new CompareHelper(executionContext, target.Provider, local.Provider, IOHelper.MapPath(queueFolder));

                    // The session is opened under this context's UniqueId and closed in finally,
                    // so it is released even if a Compare call throws.
                    target.Provider.OpenSession(executionContext.UniqueId);
                    try
                    {
                        var enabledProviders = ProviderFilters.GetNonSchemaProviders();
                        // Keeps only items whose provider is not returned by
                        // GetNonSchemaProviders; each is compared, and the results, grouped by
                        // provider, become NotAllowed.
                        var filtered = xItems.Where(x => !enabledProviders.Contains(x.ItemId.ProviderId));

                        manifest.NotAllowed = filtered.Select(x => ch.Compare(new ItemIdentifier(x.ItemId.Id, x.ItemId.ProviderId), x.Name))
                            .GroupBy(x => x.ItemId.ProviderId)
                            .ToDictionary(x => x.Key, x => x.AsEnumerable());
                    }
                    finally
                    {
                        target.Provider.CloseSession(executionContext.UniqueId);
                    }
                }

            }


            return manifest;
        }

        [HttpGet]
        public RevisionManifest GetManifest(Guid? queueId)
        {
            // A null queueId reads the user's default queue.
            return GetManifestImpl(queueId ?? _defaultQueueId);
        }

        /// <summary>
        /// Returns the manifest stored under the queue's revision name, or whatever
        /// GetFromRevisionName gives when none exists, which Package treats as null.
        /// </summary>
        private RevisionManifest GetManifestImpl(Guid queueId)
        {
            var revisionName = GetQueueFolderName(queueId);

            //Get current manifest
            var manifest = RevisionManifest.GetFromRevisionName(revisionName);
            return manifest;
        }

        /// <summary>
        /// Deploys a queue folder to the target as a sequential list of the default pre-deployment
        /// tasks followed by an extraction.
        /// </summary>
        [HttpPost]
        public TaskStatus DeployQueue(Guid queueId)
        {

            var queueFolderName = GetQueueFolderName(queueId);
            var queueFolder = GetQueueFolder(queueFolderName);

            // Unlike GetDeployment, the folder path is mapped through Context.Current rather than
            // IOHelper.
            var queueFolderPath = Context.Current.MapPath(queueFolder);
            if (!System.IO.Directory.Exists(queueFolderPath))
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, "No queue found for the Id " + queueId));
            }

            // The queue folder is first moved to a revision named "_" plus the current tick count.
            // After the move the original queue id no longer resolves, so a second DeployQueue or
            // Package for the same id gets a 400 or an already-processed error instead of
            // deploying again.
            var tempRevisionName = "_" + DateTime.Now.Ticks;

            var tempQueuePath = Context.Current.MapPath(Umbraco.Courier.Core.Settings.revisionsPath + "/" + tempRevisionName);
            System.IO.Directory.Move(queueFolderPath, tempQueuePath);

            // CurrentUser is used without a null check, unlike in Package and GetDeployment.
            var currentUser = UmbracoContext.Security.CurrentUser;

            //Use the basic ctor since we don't want the context stored in HttpContext
            var executionContext = new ExecutionContext();

            var localRepository = new Repository(RepositoryProviderCollection.Instance.GetDefault(executionContext));

            var targetRepository = DeploymentHelper.GetTargetRepository(executionContext, Request.RequestUri.Authority, currentUser.Id);

            // Pre-deployment tasks are added first so that the sequential list runs them before
            // the extraction.
            var tasks = new List<IRevisionTask>();
            //go get the pre-deployment tasks and iterate over them
            //add them to the collection
            foreach (var revisionTask in TaskHelper.CreateDefaultPreDeploymentTasks(executionContext, localRepository, targetRepository, tempRevisionName))
            {
                tasks.Add(revisionTask);
            }

            // The extraction overwrites existing items and dependencies on the target, restricts
            // items through the CreateNonSchemaFilter filter, and deletes the temporary revision
            // when done. Its UniqueId is a new Guid, not the queue id.
            var extractTask = new ExtractionTask(executionContext, localRepository, targetRepository, tempRevisionName, base.User)
            {
                DisableFormattedTaskDescription = true,
                DeleteWhenDone = true,
                OverwriteExistingitems = OverwriteMode.Always,
                OverwriteExistingDependencies = OverwriteMode.Always,
                CopyResourcesFromTempFolder = false,
                Filter = ProviderFilters.CreateNonSchemaFilter(),
                UniqueId = Guid.NewGuid()
            };

            tasks.Add(extractTask);

            var sequential = new SequentialRevisionTaskList(tasks);

            TaskManager.Instance.Add(sequential);

            // The status belongs to the wrapping sequential list, and callers poll TaskStatus with
            // its id.
            return DeploymentHelper.ItaskToTask(sequential);

        }

        /// <summary>
        /// Returns the id and name of each item provider, or null when no provider is registered.
        /// </summary>
        [HttpGet]
        public object GetItemProviders()
        {
            using (var executionContext = new ExecutionContext())
            {
                var providers = ItemProviderCollection.Instance.GetProviders(executionContext);
                if (providers.Any())
                {
                    return providers.Select(x => new { x.Id, x.Name });
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes the queue's revision through RevisionStorage; the return value is true in every
        /// case in which Delete does not throw.
        /// </summary>
        [HttpPost]
        public bool ClearQueue(Guid? queueId)
        {
            Clear(queueId ?? _defaultQueueId);
            return true;
        }

        /// <summary>
        /// Queues file validation, a download from the remote, the default pre-deployment tasks and
        /// a site restore as one sequential list, in that order.
        /// </summary>
        [HttpPost]
        public TaskStatus PullAndRestoreRemoteContent(string environment = null)
        {
            var executionContext = new ExecutionContext();
            var local = new Repository(RepositoryProviderCollection.Instance.GetDefault(executionContext));
            // Local and target both wrap the default repository provider; the remote side is
            // reached only through the download task.
            var target = new Repository(RepositoryProviderCollection.Instance.GetDefault(executionContext));

            var tasks = new List<IRevisionTask>();

            // check if file validation is disabled
            var validationTask = new CourierFileValidationTask(executionContext, local, target, _fileSystem, _messagingService);
            tasks.Add(validationTask);

            //download from remote
            var downloadFromRemoteTask = CreateDownloadFromRemoteTask(environment, executionContext);

            // The pre-deployment tasks work on the file system's absolute data folder rather than
            // on a revision name.
            tasks.Add(downloadFromRemoteTask);

            //go get the pre-deployment tasks and iterate over them
            //add them to the collection
            foreach (var revisionTask in TaskHelper.CreateDefaultPreDeploymentTasks(executionContext, local, target, _fileSystem.AbsoluteDataFolderPath))
            {
                tasks.Add(revisionTask);
            }

            //Add a restore task
            var restoreHelper = new RestoreHelper(_fileSystem);
            // The restore task is added last, so it runs only after the download and the
            // pre-deployment tasks.
            var restoreTask = restoreHelper.CreateRestoreWebSiteTask(executionContext);
            tasks.Add(restoreTask);

            //Wrap them up
            var sequential = new SequentialRevisionTaskList(tasks);

            TaskManager.Instance.Add(sequential);

            return DeploymentHelper.ItaskToTask(sequential);

        }

        /// <summary>
        /// Same as PullAndRestoreRemoteContent, but stops after the download: no pre-deployment
        /// tasks and no restore.
        /// </summary>
        [HttpPost]
        public TaskStatus PullRemoteContent(string environment = null)
        {
            var executionContext = new ExecutionContext();
            var local = new Repository(RepositoryProviderCollection.Instance.GetDefault(executionContext));
            var target = new Repository(RepositoryProviderCollection.Instance.GetDefault(executionContext));

            var tasks = new List<IRevisionTask>();

            // check if file validation is disabled
            var validationTask = new CourierFileValidationTask(executionContext, local, target, _fileSystem, _messagingService);
            tasks.Add(validationTask);

            //download from remote
            var downloadFromRemoteTask = CreateDownloadFromRemoteTask(environment, executionContext);

            tasks.Add(downloadFromRemoteTask);

            var sequential = new SequentialRevisionTaskList(tasks);

            TaskManager.Instance.Add(sequential);

            return DeploymentHelper.ItaskToTask(sequential);

        }

        /// <summary>
        /// Same as PullAndRestoreRemoteContent without the download step: validation,
        /// pre-deployment tasks on the data folder, then the restore.
        /// </summary>
        [HttpPost]
        public TaskStatus RestoreWebSite()
        {
            var restoreHelper = new RestoreHelper(_fileSystem);

            var executionContext = new ExecutionContext();
            var tasks = new List<IRevisionTask>();

            var local = new Repository(RepositoryProviderCollection.Instance.GetDefault(executionContext));
            var target = new Repository(RepositoryProviderCollection.Instance.GetDefault(executionContext));

            // check if file validation is disabled
            var validationTask = new CourierFileValidationTask(executionContext, local, target, _fileSystem, _messagingService);
            tasks.Add(validationTask);

            //go get the pre-deployment tasks and iterate over them
            //add them to the collection
            foreach (var revisionTask in TaskHelper.CreateDefaultPreDeploymentTasks(executionContext, local, target, _fileSystem.AbsoluteDataFolderPath))
            {
                tasks.Add(revisionTask);
            }

            //Add a restore task
            var restoreTask = restoreHelper.CreateRestoreWebSiteTask(executionContext);
            tasks.Add(restoreTask);

            //Wrap them up
            var sequential = new SequentialRevisionTaskList(tasks);

            TaskManager.Instance.Add(sequential);

            return DeploymentHelper.ItaskToTask(sequential);
        }

        /// <summary>
        /// Checks current tasks before processed ones and returns null when the id is in neither. A
        /// processed task that recorded an exception makes the call throw an HttpResponseException.
        /// </summary>
        [HttpGet]
        public TaskStatus TaskStatus(Guid id)
        {
            var t = GetCurrentTask(id) ?? GetProcessedTask(id);
            return t;
        }

        /// <summary>
        /// Guid.Empty selects the oldest unfinished current task, and if there is none, the most
        /// recently processed task.
        /// </summary>
        [HttpGet]
        public TaskStatus CurrentTaskStatus()
        {
            var t = GetCurrentTask(Guid.Empty) ?? GetProcessedTask(Guid.Empty);
            return t;
        }

        /// <summary>
        /// Describes the current environment, the next one and the user's access for the UI. It
        /// throws when no environment matches the request host.
        /// </summary>
        [HttpGet]
        public EnvironmentInfo Environment()
        {
            var helper = new EnvironmentHelper(Request.RequestUri.Authority);
            var current = helper.GetCurrentEnvironment();

            if (current == null)
                throw new NullReferenceException("No current environment could be resolved");

            var d = new EnvironmentInfo
            {
                Current = current.Name,
                Name = helper.Settings.Name,
                Id = helper.Settings.Id,
                Alias = helper.ProjectNameToAlias(helper.Settings.Name)
            };

            var destination = helper.GetNextEnvironment();
            // With no next environment, Destination and Url are empty strings rather than null.
            d.Destination = destination == null
                ? ""
                : destination.Name;

            d.Url = destination == null
                ? ""
                : destination.Value;

            d.Available = helper.GetAvailableEnvironments();
            d.ConfiguredEnvironments = helper.GetConfiguredEnvironments();

            d.Debug = UmbracoContext.IsDebug;
            // LocalEnvironment is true only when the current environment's name is exactly
            // "local", compared with case.
            d.LocalEnvironment = (d.Current == "local");
            d.UserType = Security.CurrentUser.UserType.Alias;
            d.UserAllowedSections = Security.CurrentUser.AllowedSections;
            d.PendingRestoreAvailable = helper.IsPendingRestoreAvailable();
            d.AllowRestoreDialog = helper.AllowRestoreDialog();
            return d;
        }

        /// <summary>
        /// A null or empty environment resolves the remote from the request host. Otherwise the
        /// environment is looked up by name and an unknown name throws.
        /// </summary>
        private DownloadFromRemoteTask CreateDownloadFromRemoteTask(string environment, ExecutionContext executionContext)
        {
            var restoreHelper = new RestoreHelper(_fileSystem);
            var userId = Security.GetUserId();

            DownloadFromRemoteTask downloadFromRemoteTask;
            if (string.IsNullOrEmpty(environment))
            {
                // use current host name against settings
                var host = Request.RequestUri.Authority;
                downloadFromRemoteTask = restoreHelper.CreateDownloadFromRemoteTask(userId, host, executionContext);
            }
            else
            {
                //resolve the environment by name and build the proper service url
                var helper = new EnvironmentHelper(Request.RequestUri.Authority);
                var remoteEnv = helper.GetEnvironmentByName(environment);
                if (remoteEnv == null)
                    throw new NullReferenceException("No environment found by name " + environment);

                // create the download task based on a remote environment
                downloadFromRemoteTask = restoreHelper.CreateDownloadFromRemoteTask(userId, remoteEnv, executionContext);
            }

            return downloadFromRemoteTask;
        }

        /// <summary>
        /// Builds a validation error response whose body carries the message, the exception's
        /// message, its full ToString text and any extra errors, and tags it with the
        /// X-Status-Reason header.
        /// </summary>
        private HttpResponseMessage CreateHandledExceptionMessage(string message, Exception ex, params string[] additionalErrors)
        {
            var r = new TaskStatus
            {
                Name = "Error",
                CurrentActivity = message,
                Description = ex.Message,
                Exception = ex.ToString(),
                Error = true,
                Errors = additionalErrors
            };

            var response = Request.CreateValidationErrorResponse(r);

            response.Headers.Add("X-Status-Reason", "Validation failed");

            return response;
        }

        /// <summary>
        /// Like CreateHandledExceptionMessage but without exception details: only the user-facing
        /// text, with HandledException set so the UI can show it as is.
        /// </summary>
        private HttpResponseMessage CreatePrettyErrorMessage(string userMessage)
        {
            var taskStatus = new TaskStatus
            {
                Name = "Error",                
                CurrentActivity = userMessage,
                Error = true,
                HandledException = true
            };
            var response = Request.CreateValidationErrorResponse(taskStatus);

            response.Headers.Add("X-Status-Reason", "Validation failed");

            return response;
        }

        /// <summary>
        /// Guid.Empty picks the current task with the earliest TimeStamp whose Completed is still
        /// default(DateTime), meaning it has not finished. Otherwise the id is looked up directly,
        /// and null is returned when nothing matches.
        /// </summary>
        private TaskStatus GetCurrentTask(Guid id)
        {
            if (id == Guid.Empty)
            {
                var first = TaskManager.Instance.CurrentTasks.Values
                    .OrderBy(x => x.TimeStamp)
                    .FirstOrDefault(revisionTask => revisionTask.Completed == default(DateTime));

                if (first != null)
                    return first.ItaskToTask();
            }
            else if (TaskManager.Instance.CurrentTasks.ContainsKey(id))
            {
                var t = TaskManager.Instance.CurrentTasks[id];
                return t.ItaskToTask();
            }

            return null;
        }

        /// <summary>
        /// A queue id g becomes "__default_" followed by g; this name serves both as the revision
        /// name and as the folder name.
        /// </summary>
        private string GetQueueFolderName(Guid queueId)
        {
            return QueueFolderPrefix + queueId;
        }

        /// <summary>
        /// Given "&lt;revisionsPath&gt;/__default_&lt;g&gt;", this yields
        /// "&lt;revisionsPath&gt;/__default_&lt;g&gt;/queue.xml", a virtual path that callers map
        /// before use.
        /// </summary>
        private string GetQueueXmlFilePath(string queueFolder)
        {
            return queueFolder + "/queue.xml";
        }

        /// <summary>
        /// Joins the configured revisions path and the queue name with "/".
        /// </summary>
        private string GetQueueFolder(string queueName)
        {
            return Umbraco.Courier.Core.Settings.revisionsPath + "/" + queueName;
        }

        /// <summary>
        /// Guid.Empty picks the processed entry with the latest TimeStamp. Entries with an empty
        /// UniqueId are treated as not found. A recorded exception is rethrown as an HTTP error
        /// instead of a status.
        /// </summary>
        private TaskStatus GetProcessedTask(Guid id)
        {
            TaskManager.TaskEntry task = null;
            if (id == Guid.Empty)
            {
               task = TaskManager.Instance.ProcessedTasks.Values
                    .OrderByDescending(x => x.TimeStamp)
                    .FirstOrDefault();                 
            }
            else if (TaskManager.Instance.ProcessedTasks.ContainsKey(id))
            {
                task = TaskManager.Instance.ProcessedTasks[id];                
            }

            if (task != null && task.UniqueId != Guid.Empty)
            {
                if (task.Exception != null)
                {
                    // A version mismatch keeps its own message, which is shown to the user
                    // unchanged.
                    var versionMismatch = task.Exception as VersionMismatchException;
                    if (versionMismatch != null)
                    {
                        throw new HttpResponseException(CreatePrettyErrorMessage(versionMismatch.Message));
                    }

                    // Global execution context and NHibernate global session exceptions both mean
                    // another deployment holds the target, so both get the same retry message.
                    var gec = task.Exception as GlobalExecutionContextException;
                    if (gec != null)
                    {
                        throw new HttpResponseException(CreatePrettyErrorMessage("There is a deployment in progress already, please retry your deployment in a minute or two"));
                    }
               
                    var nhs = task.Exception as NHibernateGlobalSessionException;
                    if (nhs != null)
                    {
                        throw new HttpResponseException(CreatePrettyErrorMessage("There is a deployment in progress already, please retry your deployment in a minute or two"));
                    }          

                    // Any other exception is returned with its full details through
                    // CreateHandledExceptionMessage.
                    throw new HttpResponseException(CreateHandledExceptionMessage("An error occurred", task.Exception));
                }

                return task.TaskEntryToTask();
            }
            return null;
        }

        private void Clear(Guid queueId)
        {
            //Use the basic ctor since we don't want the context stored in HttpContext
            using (var executionContext = new ExecutionContext())
            {
                using (var revisionStorage = new RevisionStorage(executionContext))
                {
                    // Deletes the revision named after the queue, removing its manifest and any
                    // package in it.
                    revisionStorage.Delete(GetQueueFolderName(queueId));
                }
            }

        }

        /// <summary>
        /// Cleans up old queues/packages - don't keep them for more than 3 days
        /// </summary>
        private void CleanupOldRevisions()
        {
            // Removes revision folders created more than three days ago, measured in UTC. For
            // example, a folder created four days ago is deleted, while one created two days ago
            // stays.
            var serverPath = IOHelper.MapPath(Umbraco.Courier.Core.Settings.revisionsPath);

            if (System.IO.Directory.Exists(serverPath))
            {
                // Folders whose path ends in "__backup" are never deleted, whatever their age.
                var folders = System.IO.Directory.GetDirectories(serverPath)
                    .Where(x => System.IO.Directory.GetCreationTimeUtc(x) < DateTime.UtcNow.AddDays(-3))
                    .Where(x => x.EndsWith("__backup") == false); //make sure to exclude backups

                // Each folder is removed through Courier's IO helper rather than a plain recursive
                // delete.
                foreach (var folder in folders)
                {
                    //use helper to make sure we delete all content ourselves
                    //because the IO system doesn't really let us clean up ourselves (salvaging with logging)
                    Umbraco.Courier.Core.Helpers.IO.DeleteDirectory(folder);
                }
            }
        }

        /// <summary>
        /// Gets or creates the queue's manifest, finds or adds the provider entry, records the item
        /// and saves. The same manifest is returned, so callers can read its UniqueIdentifier.
        /// </summary>
        private RevisionManifest AddToManifest(Guid queueId, string name, ItemIdentifier itemId, bool includeDescendants)
        {
            var revisionName = GetQueueFolderName(queueId);

            //Get current manifest
            var manifest = RevisionManifest.GetOrCreateFromRevisionName(revisionName, queueId);

            var provider = manifest.Providers.FirstOrDefault(x => x.Id == itemId.ProviderId);

            //find the provider and add this item
            if (provider == null)
            {
                // A new provider entry starts with DependecyLevel set to int.MaxValue.
                provider = new Provider { DependecyLevel = int.MaxValue, Id = itemId.ProviderId };
                manifest.Providers.Add(provider);
            }

            //if it is the root, just include all
            if (string.IsNullOrEmpty(itemId.Id))
            {
                // Root selection replaces any single items already listed with IncludeAll; a later
                // single item does not reset IncludeAll.
                provider.IncludeAll = true;
                provider.Items.Clear();
            }
            else
            {
                //add it
                if (provider.Items.Any(x => x.Id == itemId.Id) == false)
                {
                    var item = new Item { Id = itemId.Id, ProviderId = itemId.ProviderId, Name = name };

                    if (includeDescendants)
                    {
                        item.IncludeChildren = true;
                    }

                    provider.Items.Add(item);
                }

            }

            // Saving persists the manifest under the queue's revision name, where GetManifestImpl
            // and Package find it later.
            manifest.Save();
            return manifest;
        }

    }
}
