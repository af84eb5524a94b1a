/*
 * Pairs one commit message and a sequence of file paths with a user email and name, extending
 * BaseRequest.
 */
using System.Collections.Generic;

namespace Torrinex.Messaging.Contracts.Messages
{
    internal class RemoveAndCommitFilesWithIdentifierRequest : BaseRequest
    { 
        public string UserEmail { get; set; }

        public string UserName { get; set; }
        
        public string CommitMessage { get; set; }

        public IEnumerable<string> FilePaths { get; set; }
    }
}
