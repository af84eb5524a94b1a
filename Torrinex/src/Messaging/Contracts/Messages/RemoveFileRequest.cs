/*
 * Holds one file path and a commit message on top of BaseRequest.
 */
namespace Torrinex.Messaging.Contracts.Messages
{
    internal class RemoveFileRequest : BaseRequest
    {
        public string CommitMessage { get; set; }

        public string FilePath { get; set; }
    }
}
