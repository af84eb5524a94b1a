/*
 * Runs HTTP requests in-process through the ASP.NET runtime and collects each reply as a status
 * code and body text. Send turns a path and query into a Request, a SimpleWorkerRequest that
 * serves the method, headers, body and remote address to the pipeline. HttpRuntime.ProcessRequest
 * can return before the request has ended, so Send waits on the request's Done event, which
 * EndOfRequest sets. Response is marked serializable, so it can be passed by value between
 * application domains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Torrinex.Tests
{
    [Serializable]
    public class Response
    {
        public int Status { get; set; }
        public string Body { get; set; }
    }

    /// <summary>
    /// Sends requests through the ASP.NET pipeline of the site whose domain it is made in, as a
    /// web server hands them on.
    /// </summary>
    public class Browser : SiteObject
    {
        /// <summary>
        /// Every request this Browser sends reports this address. It can be changed between sends.
        /// </summary>
        public string RemoteAddress = "127.0.0.1";

        public Response Send(string method, string pathAndQuery, string body = null, params string[] headers)
        {
            // Leading slashes are dropped because the constructor adds exactly one back. The split
            // is at the first '?' only: "/umbraco/api/X?id=1?b" gives page "umbraco/api/X" and
            // query "id=1?b".
            var parts = pathAndQuery.TrimStart('/').Split(new[] { '?' }, 2);
            var output = new StringWriter();
            var request = new Request(parts[0], parts.Length > 1 ? parts[1] : string.Empty, output, method, body, headers, RemoteAddress);
            // ProcessRequest can hand the work to another thread and return early. Done is set
            // only from EndOfRequest.
            HttpRuntime.ProcessRequest(request);
            // After 120 seconds without EndOfRequest, the method and path are thrown as a
            // TimeoutException.
            if (!request.Done.WaitOne(TimeSpan.FromSeconds(120)))
                throw new TimeoutException(method + " " + pathAndQuery);
            // Body is everything the pipeline wrote to output. Status is the last code given to
            // SendStatus, or 200 if none was sent.
            return new Response { Status = request.Status, Body = output.ToString() };
        }

        private class Request : SimpleWorkerRequest
        {
            private readonly string _method;
            private readonly byte[] _body;
            private readonly Dictionary<string, string> _headers;
            private readonly string _remoteAddress;
            private readonly string _path;

            public Request(string page, string query, TextWriter output, string method, string body, string[] headers, string remoteAddress)
                : base(page, query, output)
            {
                _path = "/" + page;
                _method = method;
                // A null body becomes an empty array, so all the body length overrides report 0.
                _body = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
                _remoteAddress = remoteAddress;
                // Each header is split at its first colon and both halves are trimmed, so
                // "Authorization: Basic x" gives "Authorization" and "Basic x". A header with no
                // colon throws IndexOutOfRangeException. Names that differ only in case count as
                // duplicates and make ToDictionary throw.
                _headers = headers.Select(h => h.Split(new[] { ':' }, 2)).ToDictionary(h => h[0].Trim(), h => h[1].Trim(), StringComparer.OrdinalIgnoreCase);
                // For any non-null body, including "", Content-Length is set to the UTF-8 byte
                // count and replaces a caller's value. Content-Type becomes application/json only
                // when the caller gave none.
                if (body != null)
                {
                    _headers["Content-Length"] = _body.Length.ToString();
                    if (!_headers.ContainsKey("Content-Type"))
                        _headers["Content-Type"] = "application/json";
                }
                // Stays 200 unless the pipeline calls SendStatus.
                Status = 200;
            }

            public readonly ManualResetEvent Done = new ManualResetEvent(false);

            public int Status { get; private set; }

            public override string GetHttpVerbName() { return _method; }
            public override string GetUriPath() { return _path; }
            public override string GetFilePath() { return _path; }
            public override string GetPathInfo() { return string.Empty; }
            public override string GetRemoteAddress() { return _remoteAddress; }
            public override string GetServerName() { return "localhost"; }
            public override byte[] GetPreloadedEntityBody() { return _body; }
            /// <summary>
            /// The whole body is handed over as preloaded, so ReadEntityBody has nothing more to
            /// give and returns 0.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override int GetTotalEntityBodyLength() { return _body.Length; }
            public override int GetPreloadedEntityBodyLength() { return _body.Length; }
            public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

            /// <summary>
            /// The runtime asks for known headers by index. The index is mapped back to its name
            /// and looked up case-insensitively.
            /// </summary>
            public override string GetKnownRequestHeader(int index)
            {
                string value;
                return _headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
            }

            public override string GetUnknownRequestHeader(string name)
            {
                string value;
                return _headers.TryGetValue(name, out value) ? value : null;
            }

            public override string[][] GetUnknownRequestHeaders()
            {
                // Only headers that have no known-header index are listed here, so a known header
                // is not reported twice.
                return _headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
            }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                Status = statusCode;
            }

            public override void EndOfRequest()
            {
                // The base runs first, so Send wakes only once the request has fully ended.
                base.EndOfRequest();
                Done.Set();
            }
        }
    }
}
