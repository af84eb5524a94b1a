/*
 * Defines the JSON payloads returned to AJAX calls from the page in noNodes.aspx.cs, one result
 * type per event. They share a property-less base so that the event handler can return any of them
 * through a single return type.
 */
namespace Torrinex.CacheHandler
{
    /* OUTBOUND EVENTS */

    public abstract class EventResult
    {
        #region Constructors and Destructors

        /// <summary>
        /// Protected so that only the concrete result types below can be created.
        /// </summary>
        protected EventResult()
        {
        }

        #endregion
    }

    public class EmptyResult : EventResult
    {
        #region Constructors and Destructors

        /// <summary>
        /// Has no properties, so it serializes to an empty JSON object.
        /// </summary>
        public EmptyResult()
        {
        }

        #endregion
    }

    public class ProcessEventResult : EventResult
    {
        #region Public Properties

        public bool HasItemsToProcess { get; set; }

        public bool HasConfiguredDatabase { get; set; }

        #endregion
    }

    public class UpdateEventResult : EventResult
    {
        #region Public Properties

        /// <summary>
        /// Holds every feedback message drained from the queue during one poll, oldest first.
        /// </summary>
        public string[] Updates { get; set; }

        public bool IsDone { get; set; }

        public int ItemsToExtractCurrent { get; set; }

        public int ItemsToProcessCurrent { get; set; }

        public int ItemsToExtractTotal { get; set; }

        public int ItemsToProcessTotal { get; set; }

        /// <summary>
        /// A value from 0 to 100 that covers extraction and processing together.
        /// </summary>
        public int PercentComplete { get; set; }

        #endregion
    }

    public class SummaryEventResult : EventResult
    {
        #region Public Properties

        /// <summary>
        /// Actual counts are here, and the projected totals follow.
        /// </summary>
        public int ItemsExtracted { get; set; }

        public int ItemsProcessed { get; set; }

        public int ItemsToExtractTotal { get; set; }

        public int ItemsToProcessTotal { get; set; }

        #endregion
    }
}
