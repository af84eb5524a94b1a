/*
 * Holds shared string constants: the main service queue names, the two subscription store file
 * names, the relay service's name, display name and description, the event log source and log
 * names, two courier extraction names and three action labels.
 */
namespace Torrinex.Messaging.Contracts
{
    internal class Constants
    {
        /// <summary>
        /// All three queues share the torrinex.mainservice prefix, unlike the per-website queues
        /// that Conventions builds.
        /// </summary>
        public const string ErrorQueue = "torrinex.mainservice.error";
        public const string SenderInputQueue = "torrinex.mainservice.sender";
        public const string ReceiverInputQueue = "torrinex.mainservice.receiver";
        public const string SendingSubscriptionsStore = "sending_subs.xml";
        public const string ReceivingSubscriptionsStore = "receiving_subs.xml";

        public const string RelayServiceDescription = "This service acts as a service relay between websites and a torrinex management solution";
        public const string RelayServiceName = "Torrinex.Messaging.ServiceRelay";
        public const string RelayServiceDisplayName = "Torrinex Messaging Service Relay";

        public const string EventLogSourceName = "Torrinex.Messaging.ServiceRelay-Source";
        public const string EventLogName = "Torrinex.Messaging.ServiceRelay-Log";

        public const string CourierExtractionsCategory = "CourierExtractions";
        /// <summary>
        /// Its value is the same as its own name.
        /// </summary>
        public const string CourierRetryExtractions = "CourierRetryExtractions";

        public const string FailedAction = "Failed";
        public const string SucceededAction = "Succeeded";
        public const string RetryAction = "Retry";
    }
}
