/*
 * Watches the data folder for the deploy marker file and, when it appears, starts one Courier run
 * at a time. Each run checks for duplicate aliases and then queues a sequential list of revision
 * tasks that ends in a schema-only extraction of the folder. Deploy is called from the watcher's
 * Created event and is also handed to the marker helper as a callback, so a volatile flag, a lock
 * and the current task list together stop a second run from starting. While a run is active the
 * watcher is off. The Courier task manager's Completed, Cancelled and Error events for the running
 * list, or for any task in it, record the outcome on the marker helper, turn the watcher back on
 * and clear the run state. Extraction events go to feedback objects that each run creates anew.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Markers;
using Torrinex.CacheHandler.Messaging;
using TrackingLabels = Torrinex.CacheHandler.Messaging.TrackingLabels;
using Torrinex.CacheHandler.Tasks;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Enums;
using Umbraco.Courier.Core.Extraction;
using Umbraco.Courier.Core.Interfaces;
using Umbraco.Courier.Core.Logging;
using Umbraco.Courier.Core.Tasks;
using Umbraco.Core;
using Umbraco.Web;
using ExecutionContext = Umbraco.Courier.Core.ExecutionContext;

namespace Torrinex.CacheHandler.Managers
{
    internal class DeployManager
    {
        private readonly IFileSystem _fileSystem;
        private readonly IMessagingService _messagingService;

        /// <summary>
        /// Fixed at construction. When false, the extraction events are never subscribed, and each
        /// run starts with the task that cleans default Umbraco data.
        /// </summary>
        private readonly bool _initialImportComplete;

        /// <summary>
        /// Watches only the top level of the data folder, and its Created handler acts only on the
        /// deploy marker path.
        /// </summary>
        private readonly FileSystemWatcher _watcher;

        /// <summary>
        /// Set inside the lock before a run starts, and cleared by the task event handlers or by a
        /// failed start. It is volatile so that the unlocked early checks in Deploy see the latest
        /// value written on other threads.
        /// </summary>
        private volatile bool _running;
        private readonly object _runLocker = new object();

        private readonly string _dataFolder;
        public string DataFolder
        {
            get { return _dataFolder; }
        }

        private readonly DeployMarkerHelper _markerHelper;
        
        /// <summary>
        /// Replaced with new instances at the start of each Run. Until the first run they are null,
        /// which makes the extraction event handlers do nothing.
        /// </summary>
        private ExtractionFeedbackHost _extractionFeedback;
        private EventFeedbackSubscriber _eventFeedback;

        /// <summary>
        /// The list most recently queued by Run, and non-null while a run is in progress. The task
        /// event handlers match on its UniqueId and on the ids of the tasks it contains.
        /// </summary>
        private volatile SequentialRevisionTaskList _runningTasks;

        private readonly CourierFileValidation _courierFileValidation;

        public DeployManager(IFileSystem fileSystem, IMessagingService messagingService, bool initialImportComplete)
        {
            _fileSystem = fileSystem;
            _messagingService = messagingService;
            _initialImportComplete = initialImportComplete;

            //Create the marker helper
            _markerHelper = new DeployMarkerHelper(fileSystem, messagingService, Deploy);

            //Set the data folder
            _dataFolder = _fileSystem.AbsoluteDataFolderPath;

            // The folder is created before the watcher is built below, because the watcher's path
            // must exist.
            if (!Directory.Exists(DataFolder))
                Directory.CreateDirectory(DataFolder);

            _markerHelper.Initialize();

            //Wire up all the task events
            Umbraco.Courier.Core.TaskManager.Instance.Added += Instance_Added;
            Umbraco.Courier.Core.TaskManager.Instance.Error += Instance_Error;
            Umbraco.Courier.Core.TaskManager.Instance.Completed += Instance_Completed;
            Umbraco.Courier.Core.TaskManager.Instance.Cancelled += Instance_Cancelled;

            if (_initialImportComplete)
            {
                // Following events should be subscribed only after the initial courier import since they cause AppDomain to restart
                ExtractionManagerEvents.ExtractedItem += ExtractionManagerEventsOnExtractedItem;
                ExtractionManagerEvents.ExtractedItemResources += ExtractionManagerEventsOnExtractedItemResources;
                ExtractionManagerEvents.PostProcessedItem += ExtractionManagerEventsOnPostProcessedItem;
            }

            _watcher = new FileSystemWatcher
            {
                Path = this.DataFolder,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            // Only Created is handled, so a marker that is renamed into place or overwritten
            // raises a different event and does not trigger Deploy.
            _watcher.Created += DeployWatcherCreated;

            //Create the validator
            _courierFileValidation = new CourierFileValidation(_fileSystem, messagingService);
        }



        // Extraction
        void ExtractionManagerEventsOnPostProcessedItem(object sender, ItemEventArgs itemEventArgs)
        {
            // The feedback objects are null before the first Run, so extraction events that arrive
            // earlier are dropped. The sender is cast with as, so a sender of any other type
            // reaches the host as null.
            if (_initialImportComplete && _extractionFeedback != null && _eventFeedback != null)
                _extractionFeedback.PostProcessedItem(sender as RevisionExtraction, itemEventArgs, _eventFeedback);
        }

        void ExtractionManagerEventsOnExtractedItemResources(object sender, ItemEventArgs itemEventArgs)
        {
            if (_initialImportComplete && _extractionFeedback != null && _eventFeedback != null)
                _extractionFeedback.ExtractedItemResources(sender as RevisionExtraction, itemEventArgs, _eventFeedback);
        }

        void ExtractionManagerEventsOnExtractedItem(object sender, ItemEventArgs itemEventArgs)
        {
            if(_initialImportComplete && _extractionFeedback != null && _eventFeedback != null)
                _extractionFeedback.ExtractedItem(sender as RevisionExtraction, itemEventArgs, _eventFeedback);
        }



        // Task manager
        void Instance_Completed(object sender, TaskEntryEventArgs e)
        {
            // Matches either the sequential list itself or any task inside it, so the first
            // completion event for one of them ends the run. The marker is completed, the watcher
            // is re-enabled and both run fields are cleared, which lets Deploy start again.
            if (_runningTasks != null && (_runningTasks.UniqueId == e.Task.UniqueId || _runningTasks.Tasks.Select(x => x.UniqueId).Contains(e.Task.UniqueId)))
            {
                CourierLogHelper.Info<DeployManager>("Courier completed: {0} : {1}", () => e.Task.State, () => e.Task.Message);
                _markerHelper.Complete<DeployManager>("");

                _watcher.EnableRaisingEvents = true;
                _running = false;
                _runningTasks = null;
            }
        }
        void Instance_Cancelled(object sender, TaskEntryEventArgs e)
        {
            if (_runningTasks != null && (_runningTasks.UniqueId == e.Task.UniqueId || _runningTasks.Tasks.Select(x => x.UniqueId).Contains(e.Task.UniqueId)))
            {
                CourierLogHelper.Info<DeployManager>("Courier cancelled: {0} : {1}", () => e.Task.State, () => e.Task.Message);
                _markerHelper.Complete<DeployManager>("");

                _watcher.EnableRaisingEvents = true;
                _running = false;
                _runningTasks = null;
            }
        }
        /// <summary>
        /// Unlike the other handlers, this one records failure on the marker, passing the task's
        /// exception and id with an Unknown tracking label.
        /// </summary>
        void Instance_Error(object sender, TaskEntryEventArgs e)
        {
            if (_runningTasks != null && (_runningTasks.UniqueId == e.Task.UniqueId || _runningTasks.Tasks.Select(x => x.UniqueId).Contains(e.Task.UniqueId)))
            {
                CourierLogHelper.Error<DeployManager>("Courier finished with an error", e.Task.Exception);
                _markerHelper.Failed<DeployManager>(e.Task.Exception.Message, e.Task.Exception, e.Task.UniqueId, TrackingLabels.Unknown);

                _watcher.EnableRaisingEvents = true;
                _running = false;
                _runningTasks = null;
            }
        }
        void Instance_Added(object sender, TaskEntryEventArgs e)
        {
            // Only reports progress. Run state is left alone because the run has just begun.
            if (_runningTasks != null && (_runningTasks.UniqueId == e.Task.UniqueId || _runningTasks.Tasks.Select(x => x.UniqueId).Contains(e.Task.UniqueId)))
            {
                CourierLogHelper.Info<DeployManager>("Courier added: {0} : {1}", () => e.Task.State, () => e.Task.Message);
                _markerHelper.Progress<DeployManager>("");
            }
        }

        /* Deploy marker has been set - should run this deploy
         * No current tasks running
         * DO NOT changed the order of the tasks since extraction uses folder listing to find the files - skewing the order pushes the files to the wrong spot */
        public void Deploy()
        {
            CourierLogHelper.Info<DeployManager>("Trying to deploy. Running: " + _running + ". Deploy marker was set: " + _markerHelper.NeedsDeploy());
            // These unlocked checks return early while a run is active. They are repeated inside
            // the lock because another thread may start a run between these checks and taking the
            // lock.
            if (_running)
                return;

            if (_runningTasks != null)
                return;


            if (_markerHelper.NeedsDeploy())
            {
                lock (_runLocker)
                {
                    if (_running)
                        return;

                    if (_runningTasks != null)
                        return;

                    // The marker is checked again under the lock, so two callers that both saw it
                    // set start only one run.
                    if (_markerHelper.NeedsDeploy())
                    {
                        // The watcher goes off first, so files created in the data folder during
                        // the run do not call back into Deploy. The task event handlers turn it
                        // back on.
                        _watcher.EnableRaisingEvents = false;

                        _running = true;

                        //Delete the marker _file
                        _markerHelper.RemoveDeployMarker();

                        try
                        {
                            // A duplicate-alias failure throws before Run, so nothing is queued,
                            // and the catch below resets the state and passes the exception on.
                            _courierFileValidation.CheckForDuplicateAliases();

                            Run();
                        }
                        catch
                        {
                            // A run that could not start turns the watcher back on and clears the
                            // flag, so that the next deploy marker can start one.
                            _watcher.EnableRaisingEvents = true;
                            _running = false;
                            _runningTasks = null;
                            throw;
                        }
                    }
                }
            }
        }


        public IFileSystem FileSystem
        {
            get { return _fileSystem; }
        }


        // File system events - wait for the deploy marker to be created 
        private void DeployWatcherCreated(object sender, FileSystemEventArgs e)
        {
            CourierLogHelper.Info<DeployManager>("{0} created compared to {1}", () => e.FullPath, () => _fileSystem.AbsoluteDeployMarkerPath);
            // Both paths are lower-cased before they are compared, so the match ignores case.
            // Exceptions from Deploy are logged here instead of leaving the watcher's callback.
            if (e.FullPath.ToLower() == _fileSystem.AbsoluteDeployMarkerPath.ToLower())
            {
                try
                {
                    Deploy();
                }
                catch (Exception ex)
                {
                    CourierLogHelper.Error<DeployManager>("Failed to start deployment", ex);
                }
            }
        }

        /// <summary>
        /// Builds and queues one run in this order: mark progress, create fresh feedback objects,
        /// queue the back-office user task, then add the clean-up task on a first import, then the
        /// default pre-deployment tasks and finally the extraction task. All of these revision
        /// tasks are wrapped in one sequential list.
        /// </summary>
        private void Run()
        {
            if (_runningTasks != null)
                throw new InvalidOperationException("Cannot call Run when there is already a task running");

            _markerHelper.Progress<DeployManager>("");

            _extractionFeedback = new ExtractionFeedbackHost();

            _eventFeedback = new EventFeedbackSubscriber();

            CourierLogHelper.Info<DeployManager>("Adding BackofficeUserTask to task runner");
            BackofficeUserTask userTask = new BackofficeUserTask(_fileSystem, _messagingService, string.Empty, string.Empty);
            // Unqualified, TaskManager resolves to this namespace's own TaskManager. The user task
            // therefore runs on that background runner, not in Courier's queue, and it is not in
            // the list that the event handlers match.
            TaskManager.Instance.Add(userTask);

            CourierLogHelper.Info<DeployManager>("Adding ExtractionTask to task runner");

            var ctx = new ExecutionContext();

            // Source and destination both come from the default repository provider for the same
            // execution context.
            var source = new Umbraco.Courier.Core.Repository(RepositoryProviderCollection.Instance.GetDefault(ctx));
            var destination = new Umbraco.Courier.Core.Repository(RepositoryProviderCollection.Instance.GetDefault(ctx));

            var revisionTasks = new List<IRevisionTask>();

            // If its the first import - replace Umbraco data and make sure all schema items extracted
            if (!_initialImportComplete)
            {
                revisionTasks.Add(new CleanDefaultUmbracoDataOnRestoreTask(ctx, source, destination, DataFolder) { UniqueId = Guid.NewGuid() });
            }

            // Add default pre deployment tasks
            foreach (var t in TaskHelper.CreateDefaultPreDeploymentTasks(ctx, source, destination, DataFolder))
            {
                revisionTasks.Add(t);
            }

            // The extraction reads the data folder, force-overwrites existing items and
            // dependencies, and deletes its files when done. The schema-only filter set on the
            // next line limits it to schema items.
            var extractionTask = new ExtractionTask(ctx, source, destination, DataFolder, null) { DisableFormattedTaskDescription = true, DeleteWhenDone = true, OverwriteExistingDependencies = OverwriteMode.ForceOverwrite, OverwriteExistingitems = OverwriteMode.ForceOverwrite, UniqueId = Guid.NewGuid() };
            extractionTask.Filter = ProviderFilters.CreateSchemaOnlyFilter();
            revisionTasks.Add(extractionTask);

            // The field is assigned before the list is queued, so that Instance_Added and any
            // later event can already match its ids.
            _runningTasks = new SequentialRevisionTaskList(revisionTasks);
            Umbraco.Courier.Core.TaskManager.Instance.Add(_runningTasks);
        }


    }
}
