/*
 * Fixed strings: two queue names, two tracking categories and four tracking actions. Being const,
 * their values are compiled into each place that uses them.
 */
namespace Torrinex.CacheHandler
{
    internal static class CourierCloudConstants
    {
        public const string SenderInputQueue = "torrinex.mainservice.sender";
        public const string ReceiverInputQueue = "torrinex.mainservice.receiver";
        
        // CourierExtractions
        public const string CourierExtractionsCategory = "CourierExtractions";
        /// <summary>
        /// Three of the action strings match the TrackingActions names; "Warning" has no
        /// counterpart in that enum.
        /// </summary>
        public const string CourierRetryExtractions = "CourierRetryExtractions";
        public const string FailedAction = "Failed";
        public const string WarnedAction = "Warning";
        public const string SucceededAction = "Succeeded";
        public const string RetryAction = "Retry";
    }
}
