/*
 * Flat record of a deploy outcome with correlation id, website, environment and project names,
 * project id, user email, result and its hash, exception text and type, work item type, machine
 * name, metadata and timestamp; unlike the file requests it does not derive from BaseRequest.
 */
namespace Torrinex.Messaging.Contracts.Messages
{
    using System;

    internal class DeployResultRequest
    {
        public String CorrelationId { get; set; }
        public String WebsiteName { get; set; }
        public String EnvironmentName { get; set; }
        public String ProjectName { get; set; }
        /// <summary>
        /// Guid is a value type, so an unset id is Guid.Empty rather than null.
        /// </summary>
        public Guid ProjectId { get; set; }
        public String UserEmail { get; set; }
        public String Result { get; set; }
        public String ResultHash { get; set; }
        public String Exception { get; set; }
        public String ExceptionType { get; set; }
        public String WorkItemType { get; set; }
        public String MachineName { get; set; }
        public String Metadata { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
