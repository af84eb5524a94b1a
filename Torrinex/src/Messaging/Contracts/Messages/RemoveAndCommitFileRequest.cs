/*
 * Pairs a single file path with a commit message, extending BaseRequest.
 */
namespace Torrinex.Messaging.Contracts.Messages
{
    internal class RemoveAndCommitFileRequest : BaseRequest
    {
        public string CommitMessage { get; set; }

        public string FilePath { get; set; }
    }
}
