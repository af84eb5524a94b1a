/*
 * Routes outgoing bus messages to a queue by message type. Each listed request type, from file
 * commits and removals to deploy results and tracking, goes to the commit queue, and any other
 * type throws an ArgumentException naming it.
 */
using System;
using Torrinex.Messaging.Contracts.Messages;
using Rebus;

namespace Torrinex.CacheHandler.Messaging
{
    /// <summary>
    /// Map messages to their receiving queue
    /// </summary>
    internal class MessageOwnership : IDetermineMessageOwnership
    {
        private readonly string _commitQueue;
        private readonly string _instructionQueue;

        /// <summary>
        /// The first argument becomes the endpoint for every mapped type.
        /// </summary>
        public MessageOwnership(string commitQueue, string instructionQueue)
        {
            _commitQueue = commitQueue;
            _instructionQueue = instructionQueue;
        }

        public string GetEndpointFor(Type messageType)
        {
            // Types are compared exactly, so a subclass of a listed request is not matched and
            // throws.
            if (messageType == typeof(CommitFilesRequest) ||
                messageType == typeof (RemoveFileRequest) ||
                messageType == typeof (ErrorLogRequest) ||
                messageType == typeof (DeployResultRequest) ||
                messageType == typeof (DeployResultV2Request) ||
                messageType == typeof (DeployResultV3Request) ||
                messageType == typeof (CopyAndCommitFilesRequest) ||
                messageType == typeof (CopyAndCommitFilesWithIdentifierRequest) ||
                messageType == typeof (RemoveAndCommitFileRequest) ||
                messageType == typeof (RemoveAndCommitFilesRequest) ||
                messageType == typeof (RemoveAndCommitFilesWithIdentifierRequest) ||
                messageType == typeof (ExtractionTrackingRequest) ||
                messageType == typeof (RetryExtractionTrackingRequest))
            {
                return _commitQueue;
            }

            // The message contains the type's full name, as Type formats itself that way in
            // string.Format.
            throw new ArgumentException(string.Format("We don't have an endpoint mapping for {0}", messageType));
        }
    }
}
