/*
 * Has the same five string members as ExtractionTrackingRequest but is a distinct type, so neither
 * can stand in for the other.
 */
namespace Torrinex.Messaging.Contracts.Messages
{
    internal class RetryExtractionTrackingRequest
    {
        public string CorrelationId { get; set; }
        public string Category { get; set; }
        public string Action { get; set; }
        public string Label { get; set; }
        public string WebsiteName { get; set; }
    }
}
