/*
 * Adds a commit message, extended message and file paths to the shared request fields.
 */
namespace Torrinex.Messaging.Contracts.Messages
{
	using System.Collections.Generic;

	internal class CommitFilesRequest : BaseRequest
	{
		public string CommitMessage { get; set; }
		public string ExtendedMessage { get; set; }
		public IEnumerable<string> FilePaths { get; set; }
	}
}
