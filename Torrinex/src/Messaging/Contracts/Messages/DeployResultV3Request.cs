/*
 * Carries the outcome of one deploy work item as a flat set of settable properties: names and
 * project id, a result with its hash, exception text and type, machine and version details, source
 * and target environments, counts and a duration.
 */
using System;

namespace Torrinex.Messaging.Contracts.Messages
{
    internal class DeployResultV3Request
    {
        /// <summary>
        /// A string, unlike the Guid ProjectId, so the correlation value is passed through without
        /// any format check.
        /// </summary>
        public string CorrelationId { get; set; }
        public string WebsiteName { get; set; }
        public string EnvironmentName { get; set; }
        public string ProjectName { get; set; }
        public Guid ProjectId { get; set; }
        public string Result { get; set; }
        public string ResultHash { get; set; }

        //Exception Details
        public string Exception { get; set; }
        public string ExceptionType { get; set; }
        public string ExceptionEnvironmentName { get; set; }
        
        public string WorkItemType { get; set; }
        
        public string MachineName { get; set; }
        public string Metadata { get; set; }
        public DateTime Timestamp { get; set; }
        public string DeployVersion { get; set; }

        public string UmbracoVersion { get; set; }
        public string SourceEnvironment { get; set; }
        public string TargetEnvironment { get; set; }
        public int WorkCount { get; set; }
        public int ProcessCount { get; set; }

        // Performance
        public double WorkItemDuration { get; set; }
    }
}
