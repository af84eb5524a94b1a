/*
 * Carries the same three added fields as CommitFilesRequest, on a separate type.
 */
namespace Torrinex.Messaging.Contracts.Messages
{
	using System.Collections.Generic;

	internal class CopyAndCommitFilesRequest : BaseRequest
	{
		public string CommitMessage { get; set; }
		public string ExtendedMessage { get; set; }
		public IEnumerable<string> FilePaths { get; set; }
	}
}
