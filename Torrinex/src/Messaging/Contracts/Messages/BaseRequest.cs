/*
 * Shared request fields: correlation id, website name and root path, and Git repository path.
 */
namespace Torrinex.Messaging.Contracts.Messages
{
	internal abstract class BaseRequest
	{
		public string CorrelationId { get; set; }
		public string WebsiteRootPath { get; set; }
		public string GitRepositoryPath { get; set; }
		public string WebsiteName { get; set; }
	}
}
