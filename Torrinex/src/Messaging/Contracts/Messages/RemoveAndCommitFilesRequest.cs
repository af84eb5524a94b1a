/*
 * Pairs one commit message with a sequence of file paths, extending BaseRequest.
 */
using System.Collections.Generic;

namespace Torrinex.Messaging.Contracts.Messages
{
    internal class RemoveAndCommitFilesRequest : BaseRequest
    {
        public string CommitMessage { get; set; }

        public IEnumerable<string> FilePaths { get; set; }
    }
}
