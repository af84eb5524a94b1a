/*
 * Serves the page's AJAX event endpoint, driving an initial Courier extraction and reporting its
 * progress as JSON. OnLoad passes only matching AJAX requests to ParseEvent, which sets no-cache
 * headers and writes the serialized result of HandleEvent. State is shared through
 * ActivationManager.EventFeedback: the extraction updates its counters and message queue, and
 * later "courier-update" polls read and drain them. The usual call order is initiate, extract,
 * repeated updates until IsDone, summary, and reset.
 */
namespace Torrinex.CacheHandler
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Script.Serialization;
    using System.Web.UI;

    using Torrinex.CacheHandler.Managers;
    using Torrinex.CacheHandler.Tasks;

    using Umbraco.Courier.Core;
    using Umbraco.Courier.Core.Diagnostics;
    using Umbraco.Courier.Core.Logging;
    using Umbraco.Courier.Core.ProviderModel;

    /// <summary>
    /// The no nodes.
    /// </summary>
    public class noNodes : Page
    {
        #region Methods

        /// <summary>
        /// The on load.
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        protected override void OnLoad(EventArgs e)
        {
            // Logged on every load, including ordinary page views, to tie requests to a feedback
            // instance.
            base.OnLoad(e);

            CourierLogHelper.Info<noNodes>(
                "noNodes-Page_Load :: Instance Key {0}", 
                () => ActivationManager.EventFeedback.InstanceKey);

            // Only AJAX requests whose X-Component header equals this page's ClientID get a JSON
            // reply, and all other requests render the page normally.
            if (Request.Headers["X-Requested-With"] == "XMLHttpRequest" && Request.Headers["X-Component"] == this.ClientID)
            {
                this.ParseEvent(Request.Headers["X-Event"]);
            }
        }

        /// <summary>
        /// The parse event.
        /// </summary>
        /// <param name="eventname">
        /// The eventname.
        /// </param>
        private void ParseEvent(string eventname)
        {
            // Discards anything already buffered so the body holds only the JSON.
            Response.Clear();
            Response.ContentType = "application/json";

            // Polling requests must never be answered from a browser or proxy cache, or the
            // progress would look frozen.
            Context.Response.Cache.SetAllowResponseInBrowserHistory(false);
            Context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Context.Response.Cache.SetNoStore();

            Response.Cache.SetExpires(DateTime.Now);
            Response.Cache.SetValidUntilExpires(true);

            // If this result is false, then we need to avoid calling Response.Flush();
            bool flush = true;

            try
            {
                // The out parameter writes straight into flush, and HandleEvent sets it to true
                // first, so an exception still leaves flush true.
                EventResult result = this.HandleEvent(eventname, out flush);

                // The serializer uses the runtime type, so the subclass properties appear even
                // though result is typed as EventResult.
                Response.Write(this.Serialize(result));
            }
            catch (Exception ex)
            {
                // The client receives an object with a single Message property and a 500 status.
                Response.Write(this.Serialize(new { ex.Message }));
                Response.StatusCode = 500;
                CourierLogHelper.Error<noNodes>("An error occurred in ParseEvent", ex);
            }

            if (flush)
            {
                // Response.End stops the rest of the page pipeline so no page markup follows the
                // JSON. It is skipped after "courier-extract", and the page's normal processing
                // then continues.
                Response.Flush();
                Response.End();
            }
        }

        /// <summary>
        /// The handle event.
        /// </summary>
        /// <param name="eventname">
        /// The eventname.
        /// </param>
        /// <param name="endRequest">
        /// The end request.
        /// </param>
        /// <returns>
        /// The <see cref="EventResult"/>.
        /// </returns>
        private EventResult HandleEvent(string eventname, out bool endRequest)
        {
            // Every branch except "courier-extract" leaves this true.
            endRequest = true;

            switch (eventname)
            {
                case "courier-extract":
                    // The extraction runs synchronously inside the call, so Wait returns only
                    // after it has finished.
                    this.PerformCourierExtraction().Wait();
                    endRequest = false;
                    break;
                
                case "courier-initiate":
                    return new ProcessEventResult
                               {
                                   HasItemsToProcess = ActivationManager.EventFeedback.HasItemsToProcess, 
                                   HasConfiguredDatabase = ActivationManager.EventFeedback.IsDatabaseCreated
                               };

                // Pop is called until it returns null, so each poll returns every message queued
                // since the previous poll.
                case "courier-update":
                    var updates = new List<string>();
                    var updateMessage = ActivationManager.EventFeedback.Pop();
                    while (updateMessage != null)
                    {
                        updates.Add(updateMessage);
                        updateMessage = ActivationManager.EventFeedback.Pop();
                    }

                    bool isDone = ActivationManager.EventFeedback.IsProcessingDone;
                    int itemsExtracted = ActivationManager.EventFeedback.ItemsExtracted;
                    int itemsProcessed = ActivationManager.EventFeedback.ItemsProcessed;
                    int itemsToExtractTotal = ActivationManager.EventFeedback.TotalCourierItemCount;
                    int itemsToProcessTotal = ActivationManager.EventFeedback.TotalCourierDocumentCount;
                    var totalItems = itemsToExtractTotal + itemsToProcessTotal;
                    var completedItems = itemsExtracted + itemsProcessed;
                    // Example: 30 extracted and 10 processed against totals of 50 and 50 gives 40
                    // of 100, which is 40. Math.Round rounds halves to even, so 2.5 becomes 2.
                    // With zero totals the result is 0, which avoids division by zero.
                    var percentComplete = totalItems == 0 ? 0 : (int)Math.Round((double)(100 * completedItems) / totalItems);

                    return new UpdateEventResult
                               {
                                   Updates = updates.ToArray(), 
                                   IsDone = isDone, 
                                   ItemsToExtractCurrent = itemsExtracted, 
                                   ItemsToExtractTotal = itemsToExtractTotal, 
                                   ItemsToProcessCurrent = itemsProcessed, 
                                   ItemsToProcessTotal = itemsToProcessTotal,
                                   PercentComplete = percentComplete
                               };

                case "courier-summary":
                    var actuallyExtractedItems = ActivationManager.EventFeedback.ItemsExtracted;
                    var actuallyProcessedItems = ActivationManager.EventFeedback.ItemsProcessed;
                    var projectedItemsToExtract = ActivationManager.EventFeedback.TotalCourierItemCount;
                    var projectedItemsToProcess = ActivationManager.EventFeedback.TotalCourierDocumentCount;

                    return new SummaryEventResult
                               {
                                   ItemsExtracted = actuallyExtractedItems,
                                   ItemsProcessed = actuallyProcessedItems, 
                                   ItemsToExtractTotal = projectedItemsToExtract, 
                                   ItemsToProcessTotal = projectedItemsToProcess,
                               };

                // Reset and unknown event names both fall through to an EmptyResult.
                case "courier-reset":
                    ActivationManager.EventFeedback.Reset();
                    break;
            }

            return new EmptyResult();
        }

        /// <summary>
        /// The perform courier extraction.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public Task PerformCourierExtraction()
        {
            // The two lambdas log when the extraction starts and when the measurement is disposed.
            using (var measurement = CourierBenchmark.TraceDuration<noNodes>(
                () => string.Format("Running InitialExtractionTask :: Instance Key {0}", ActivationManager.EventFeedback.InstanceKey),
                () => string.Format("Finished InitialExtractionTask :: Instance Key {0}", ActivationManager.EventFeedback.InstanceKey)))
            {
                using (var context = new Umbraco.Courier.Core.ExecutionContext())
                {
                    // Both repositories come from the same default provider within one execution
                    // context. They are disposed in reverse order after the task.
                    using (var masterSqlRepository = new Repository(RepositoryProviderCollection.Instance.GetDefault(context)))
                    {
                        using (var masterExtractionRepository = new Repository(RepositoryProviderCollection.Instance.GetDefault(context)))
                        {
                            using (var initialExtractionTask = new InitialExtractionTask(context, masterSqlRepository, masterExtractionRepository, new ExtractionFeedbackHost(), ActivationManager.EventFeedback))
                            {
                                initialExtractionTask.Run();
                                // Reached only if Run returns without throwing, so an extraction
                                // that fails never reports IsDone.
                                ActivationManager.EventFeedback.SetProcessingDone();
                            }
                        }
                    }
                }
            }

            // Returns a Task that has already completed, because all the work above is
            // synchronous.
            return Task.FromResult(0);
        }
    
        /// <summary>
        /// The serialize.
        /// </summary>
        /// <param name="model">
        /// The model.
        /// </param>
        /// <typeparam name="TModel">
        /// </typeparam>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string Serialize<TModel>(TModel model)
        {
            // A new serializer is created for each call, so no serializer state is shared between
            // requests.
            return new JavaScriptSerializer().Serialize(model);    
        }

        #endregion
    }
}
