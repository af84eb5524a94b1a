/*
 * Extends the base request like the copy-and-commit request, with an added user email and user
 * name.
 */
namespace Torrinex.Messaging.Contracts.Messages
{
	using System.Collections.Generic;

	internal class CopyAndCommitFilesWithIdentifierRequest : BaseRequest
	{
		public string UserEmail { get; set; }
		public string UserName { get; set; }
		public string CommitMessage { get; set; }
		public string ExtendedMessage { get; set; }
		public IEnumerable<string> FilePaths { get; set; }
	}
}
