/*
 * Runs a Courier revision extraction into the destination, reporting progress through
 * CurrentActivity and item counts. One constructor takes extraction and event feedback objects and
 * uses the event feedback's revision alias. The other takes the file system and uses its data
 * folder as the alias. Run populates the dependency graph, queues rebuild and clean-up events,
 * extracts, and can also add restored content and then delete it. Handlers on the extraction's
 * events forward to the feedback objects when they are present and cancel a fixed set of publish
 * and cache events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Collections;
using Umbraco.Courier.Core.Enums;
using Umbraco.Courier.Core.Extraction;
using Umbraco.Courier.Core.Interfaces;
using Umbraco.Courier.Core.Logging;
using Umbraco.Courier.Core.Tasks;

namespace Torrinex.CacheHandler.Tasks
{
    /// <summary>
    /// Performs the extraction of all data during install
    /// </summary>
    internal class InitialExtractionTask : BaseRevisionTask
    {
        private readonly ExtractionFeedbackHost _extractionFeedback;
        private readonly EventFeedbackSubscriber _eventFeedback;
        private readonly FileSystems.IFileSystem _fileSystem;

        /// <summary>
        /// Both ignored lists are given to the extraction before its graph is populated, so entries
        /// must be added before Run. Dispose empties them.
        /// </summary>
        public List<ItemIdentifier> IgnoredItems = new List<ItemIdentifier>();
        public List<String> IgnoredResources = new List<string>();

        public InitialExtractionTask(ExecutionContext ctx, Repository source, Repository destination, ExtractionFeedbackHost extractionFeedback, EventFeedbackSubscriber eventFeedback)
            :base(ctx, source, destination)
        {
            _extractionFeedback = extractionFeedback;
            _eventFeedback = eventFeedback;
            // With this constructor _fileSystem stays null, so IncludeRestoredContent must be left
            // false.
            RevisionAlias = eventFeedback.RevisionAlias;
            TaskDescription = "Restoring website data";
            CurrentActivity = "Awaiting processing";
        }

        public InitialExtractionTask(ExecutionContext ctx, Repository source, Repository destination, FileSystems.IFileSystem fileSystem)
            : base(ctx, source, destination)
        {
            // With this constructor the feedback objects are null, and the item handlers then only
            // update CurrentActivity.
            _fileSystem = fileSystem;
            RevisionAlias = fileSystem.AbsoluteDataFolderPath;
            TaskDescription = "Restoring website data";
            CurrentActivity = "Awaiting processing";
        }

        /// <summary>
        /// Overwrite mode for dependencies defaults to never
        /// </summary>
        public OverwriteMode OverwriteExistingDependencies { get; set; }

        /// <summary>
        /// Overwrite mode for items defaults to never
        /// </summary>
        public OverwriteMode OverwriteExistingitems { get; set; }

        /// <summary>
        /// Overwrite mode for resources (files) defaults to never
        /// </summary>
        public OverwriteMode OverwriteExistingResources { get; set; }

        /// <summary>
        /// Allows you to set a revision item filter to exclude any result from the extracted revision
        /// </summary>
        public ItemIdentifierFilterCollection Filter { get; set; }

        /// <summary>
        /// When true, Run adds every .courier file under the restore data folder, in all
        /// subdirectories, to the manifest, and deletes that folder after a successful extraction.
        /// It needs the file-system constructor.
        /// </summary>
        public bool IncludeRestoredContent { get; set; }

        public override void Run()
        {
            CurrentActivity = "Connecting to destination, please wait";

            // The using block disposes the extraction whether Run succeeds or throws.
            using (var revision = new RevisionExtraction(this.ExecutionContext, this.Source, this.Destination, this.RevisionAlias))
            {
                if (IncludeRestoredContent)
                {
                    // Add in any restored items
                    revision.Revision.AddFolderToManifest(this.ExecutionContext, _fileSystem.AbsoluteRestoreDataFolderPath, "*.courier", SearchOption.AllDirectories);
                }

                revision.ExtractedItem += manager_ExtractedItem;
                revision.ExtractedItemResources += manager_ExtractedItemResources;
                revision.PostProcessedItem += manager_PostProcessedItem;
                revision.Context.Events.EventQueueExecuting += Events_EventQueueExecuting;
                revision.Context.Events.EventExecuting += Events_EventExecuting;
                                
                //Assign the ignored items list
                revision.IgnoredItems = IgnoredItems;
                revision.IgnoredResources = IgnoredResources;

                revision.Filter = this.Filter;

                CurrentActivity = "Populating graph, please wait";
                // The graph must be populated before TotalRevisionItems is read from it, and after
                // the ignored lists and filter are assigned, so that it leaves out what they
                // exclude.
                revision.PopulateGraph();

                // Sets the total that CompletedRevisionItems, which grows by one per extracted
                // item, is measured against.
                TotalRevisionItems = revision.ExtractionGraph.CountUnique();

                revision.DependencyOverwritemode = OverwriteExistingDependencies;
                revision.ItemOverwritemode = OverwriteExistingitems;
                revision.ResourceOverwritemode = OverwriteExistingResources;

                //lets add a few post-process events for things like media, contnet xml, 
                revision.Context.QueueEvent("RebuildContentXml", null, null, EventManagerSystemQueues.PostProcess);
                revision.Context.QueueEvent("RebuildMediaXml", null, null, EventManagerSystemQueues.PostProcess);
                // Clean-up and index rebuilding are queued for deployment completion, after the
                // post-process rebuilds. None of these four aliases is among those that
                // Events_EventExecuting cancels.
                revision.Context.QueueEvent("DeleteContentAndMedia", null, null, EventManagerSystemQueues.DeploymentComplete);
                revision.Context.QueueEvent("RebuildLuceneIndexes", null, null, EventManagerSystemQueues.DeploymentComplete);

                try
                {
                    CurrentActivity = "Importing, please wait";

                    revision.Extract();

                    // If we extracted restored content, clean up
                    if (IncludeRestoredContent && Directory.Exists(_fileSystem.AbsoluteRestoreDataFolderPath))
                        Directory.Delete(_fileSystem.AbsoluteRestoreDataFolderPath, true);
                }
                catch (Exception e)
                {
                    // The failure is logged and rethrown, so the task still ends in error.
                    CourierLogHelper.Error<InitialExtractionTask>("Restore failed", e);
                    throw;
                }
            }
        }

        void Events_EventExecuting(object sender, EventManagerEventArgs e)
        {
            // Publish, unpublish, Lucene index updates and media cache refreshes are cancelled
            // every time they occur during this extraction. Any other event only updates
            // CurrentActivity.
            if (e.EventAlias == "PublishDocument" || e.EventAlias == "UnPublishDocument" || 
                e.EventAlias == "UpdateLuceneIndexes" || e.EventAlias == "RefreshMediaCache")
                e.Cancel = true;
            else
                CurrentActivity = string.Format("Executing event {0}", e.EventAlias);
        }

        void Events_EventQueueExecuting(object sender, EventManagerQueueEventArgs e)
        {
            CurrentActivity = string.Format("Executing queue {0} with {1} items", e.QueueAlias, e.QueueLength);
        }

        void manager_PostProcessedItem(object sender, ItemEventArgs e)
        {
            if(_extractionFeedback != null)
                _extractionFeedback.PostProcessedItem(sender as RevisionExtraction, e, _eventFeedback);
            CurrentActivity = string.Format("Post processing {0}", e.Item.Name);
        }

        void manager_ExtractedItemResources(object sender, ItemEventArgs e)
        {
            if (_extractionFeedback != null)
                _extractionFeedback.ExtractedItemResources(sender as RevisionExtraction, e, _eventFeedback);
            CurrentActivity = string.Format("Extracting files for {0}", e.Item.Name);
        }

        void manager_ExtractedItem(object sender, ItemEventArgs e)
        {
            if (_extractionFeedback != null)
                _extractionFeedback.ExtractedItem(sender as RevisionExtraction, e, _eventFeedback);

            CurrentActivity = string.Format("Extracting {0}", e.Item.Name);
            // Counted only here, so the completed count follows extracted items and not resources
            // or post-processing.
            CompletedRevisionItems++;
        }

        public override void Dispose()
        {
            base.Dispose();
            // The lists are cleared after base disposal, so anything else that holds these list
            // instances sees them emptied.
            IgnoredItems.Clear();
            IgnoredResources.Clear();
        }
    }
}
