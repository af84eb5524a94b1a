/*
 * Carries one email as strings: correlation id, website identifier, subject, body, a single
 * recipient, the sender's display name and a reply-to address.
 */
namespace Torrinex.Messaging.Contracts.Messages
{
    internal class SendEditorInviteRequest
    {
        public string CorrelationId { get; set; }
        public string WebsiteIdentifier { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
        public string EmailRecipient { get; set; }
        public string FromName { get; set; }
        public string ReplyToEmail { get; set; }
    }
}
