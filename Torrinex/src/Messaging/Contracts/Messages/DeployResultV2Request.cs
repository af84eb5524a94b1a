/*
 * Deploy outcome record with the same fields as DeployResultRequest except UserEmail, plus an
 * added ExceptionEnvironmentName; it also stands alone rather than deriving from BaseRequest.
 */
namespace Torrinex.Messaging.Contracts.Messages
{
    using System;

    internal class DeployResultV2Request
    {
        public String CorrelationId { get; set; }
        public String WebsiteName { get; set; }
        public String EnvironmentName { get; set; }
        public String ProjectName { get; set; }
        public Guid ProjectId { get; set; }
        public String Result { get; set; }
        public String ResultHash { get; set; }
        public String Exception { get; set; }
        public String ExceptionType { get; set; }
        public String ExceptionEnvironmentName { get; set; }
        public String WorkItemType { get; set; }
        public String MachineName { get; set; }
        public String Metadata { get; set; }
        /// <summary>
        /// DateTime is a value type, so an unset timestamp is DateTime.MinValue.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
