/*
 * Describes one logged error as settable properties: correlation, site, error id, application,
 * host, type, source, message, detail, user, time and status code. It also carries HTML and XML
 * renderings of the error.
 */
using System;

namespace Torrinex.Messaging.Contracts.Messages
{
    internal class ErrorLogRequest
    {
        public string CorrelationId { get; set; }
        public string WebsiteName { get; set; }
	    public string ErrorId { get; set; }
		public string ApplicationName { get; set; }
		public string HostName { get; set; }
		public string Type { get; set; }
		public string Source { get; set; }
		public string Message { get; set; }
		public string Detail { get; set; }
		public string User { get; set; }
		public DateTime Time { get; set; }
		public int StatusCode { get; set; }

		public string WebHostHtmlMessage { get; set; }
		public string ErrorXml { get; set; }
    }
}
