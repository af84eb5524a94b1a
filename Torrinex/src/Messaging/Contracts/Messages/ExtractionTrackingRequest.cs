/*
 * Carries one extraction tracking event as five strings: correlation, category, action, label and
 * website name.
 */
namespace Torrinex.Messaging.Contracts.Messages
{
    internal class ExtractionTrackingRequest
    {
        public string CorrelationId { get; set; }
        public string Category { get; set; }
        public string Action { get; set; }
        public string Label { get; set; }
        public string WebsiteName { get; set; }
    }
}
