/*
 * Turns RevisionExtraction item events into text messages on an EventFeedbackSubscriber's queue,
 * using ExtractionFeedback for the wording. ExtractedItem and PostProcessedItem also bump the
 * subscriber's extracted and processed counters, while ExtractedItemResources only adds a message
 * listing the item's resource names. The counters therefore count items, not resources.
 */
using System.Linq;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Extraction;

namespace Torrinex.CacheHandler
{
    /// <summary>
    /// This is used to create extraction feedback for the UI by subscribing to events in the RevisionExtraction class
    /// </summary>
    internal class ExtractionFeedbackHost
    {
        public void ExtractedItem(RevisionExtraction sender, ItemEventArgs args, EventFeedbackSubscriber eventFeedback)
        {
            var message = new ExtractionFeedback
            {
                IsProcessed = false,
                ItemName = args.Item.Name,
                ItemProvider = args.Item.Provider.Name,
            }.ToString();

            eventFeedback.Put(message);
            eventFeedback.IncrementExtractedItems();
        }

        public void ExtractedItemResources(RevisionExtraction revisionExtraction, ItemEventArgs args, EventFeedbackSubscriber eventFeedback)
        {
            // An empty resource list gives the plain "Extracting [provider] 'name'" message
            // without the resources suffix.
            var resources = args.Item.Resources.Select(x => x.Name).ToList();

            var message = new ExtractionFeedback
            {
                IsProcessed = false,
                ItemName = args.Item.Name,
                ItemProvider = args.Item.Provider.Name,
                Resources = resources
            }.ToString();

            eventFeedback.Put(message);
        }

        public void PostProcessedItem(RevisionExtraction revisionExtraction, ItemEventArgs args, EventFeedbackSubscriber eventFeedback)
        {
            var message = new ExtractionFeedback
            {
                IsProcessed = true,
                ItemName = args.Item.Name,
                ItemProvider = args.Item.Provider.Name,
            }.ToString();

            eventFeedback.Put(message);
            eventFeedback.IncrementProcessedItems();
        }
    }
}
