/*
 * Checks the messages MessagingService writes and the endpoint mapping behind them. SiteSender
 * runs inside a site whose root folder is named wwwroot and sends one request of each kind. Each
 * request becomes one JSON file in the App_Data/queues/torrinex.mainservice.receiver folder, with
 * a Rebus type header and a body that the test reads back into the contract types.
 * MessageOwnership maps a contract type to one of the endpoint names it is given and refuses
 * unmapped types. Initialize needs a wwwroot folder, but only when a site identifier is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torrinex.CacheHandler.Messaging;
using Torrinex.Messaging.Contracts.Messages;
using Xunit;

namespace Torrinex.Tests
{
    public class MessagingTests
    {
        [Fact]
        public void Each_request_puts_one_message_into_the_receiver_queue()
        {
            string site;
            // The root folder must be named wwwroot, because Initialize fails anywhere else.
            var wwwroot = Site.Create("wwwroot");
            site = wwwroot.Root;
            wwwroot.Create<SiteSender>().SendAll();

            // Files are sorted by name, and the type check below relies on that order matching the
            // order of sending.
            var messages = Directory.GetFiles(Path.Combine(site, "App_Data", "queues", "torrinex.mainservice.receiver")).OrderBy(f => f)
                .Select(f => JObject.Parse(File.ReadAllText(f))).ToList();
            // The rebus-msg-type header holds the full type name followed by the assembly name.
            Assert.Equal(new[]
            {
                "Torrinex.Messaging.Contracts.Messages.CopyAndCommitFilesWithIdentifierRequest, Torrinex.Messaging.Contracts",
                "Torrinex.Messaging.Contracts.Messages.RemoveAndCommitFilesWithIdentifierRequest, Torrinex.Messaging.Contracts",
                "Torrinex.Messaging.Contracts.Messages.ExtractionTrackingRequest, Torrinex.Messaging.Contracts",
                "Torrinex.Messaging.Contracts.Messages.RetryExtractionTrackingRequest, Torrinex.Messaging.Contracts"
            }, messages.Select(m => (string)m["Headers"]["rebus-msg-type"]));

            var copy = messages[0]["Body"].ToObject<CopyAndCommitFilesWithIdentifierRequest>();
            Assert.Equal(SiteSender.Correlation.ToString(), copy.CorrelationId);
            Assert.Equal("Saved a template", copy.CommitMessage);
            Assert.Equal("editor@example.org", copy.UserEmail);
            Assert.Equal("Ed Itor", copy.UserName);
            Assert.Equal(new[] { "data/Revision/templates/a.courier" }, copy.FilePaths);
            Assert.Equal("site-one", copy.WebsiteName);
            // The repository path is a sibling of the site root: a root of …/x/wwwroot gives
            // …/x/repository.
            Assert.Equal(site, copy.WebsiteRootPath);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(site), "repository"), copy.GitRepositoryPath);

            var remove = messages[1]["Body"].ToObject<RemoveAndCommitFilesWithIdentifierRequest>();
            Assert.Equal("Deleted a template", remove.CommitMessage);
            Assert.Equal(new[] { "data/Revision/templates/b.courier" }, remove.FilePaths);
            Assert.Equal(site, remove.WebsiteRootPath);

            var tracking = messages[2]["Body"].ToObject<ExtractionTrackingRequest>();
            // Tracking bodies carry the category and the enum names as plain strings, for example
            // Failed and DuplicateAlias.
            Assert.Equal("CourierExtractions", tracking.Category);
            Assert.Equal("Failed", tracking.Action);
            Assert.Equal("DuplicateAlias", tracking.Label);
            Assert.Equal("site-one", tracking.WebsiteName);

            var retry = messages[3]["Body"].ToObject<RetryExtractionTrackingRequest>();
            Assert.Equal("CourierRetryExtractions", retry.Category);
            Assert.Equal("Retry", retry.Action);
            // The label is Courier because SiteSender omits it and the default applies.
            Assert.Equal("Courier", retry.Label);
        }

        [Fact]
        public void A_message_type_with_no_mapping_is_refused()
        {
            // The two arguments are endpoint names; tracking requests map to the first one,
            // "commit".
            var ownership = new MessageOwnership("commit", "instruction");

            Assert.Equal("commit", ownership.GetEndpointFor(typeof(ExtractionTrackingRequest)));
            // A type with no mapping raises ArgumentException instead of falling back to either
            // endpoint.
            Assert.Throws<ArgumentException>(() => ownership.GetEndpointFor(typeof(SendEditorInviteRequest)));
        }

        [Fact]
        public void Initialize_outside_a_wwwroot_folder_fails()
        {
            // The test process's own folder is not under wwwroot, so a named site cannot find one.
            var exception = Assert.Throws<DirectoryNotFoundException>(() => new MessagingService().Initialize("site-one"));
            Assert.Contains("No wwwroot folder", exception.Message);
            // A site with no identifier is not initialized, so no folder is looked for.
            Assert.Null(Record.Exception(() => new MessagingService().Initialize(null)));
        }

        /// <summary>
        /// Runs in the site's application domain, as the site's code does.
        /// </summary>
        public class SiteSender : SiteObject
        {
            /// <summary>
            /// The correlation id is fixed so the test can compare it with the CorrelationId read
            /// from the queue file.
            /// </summary>
            public static readonly Guid Correlation = new Guid("8d0c5f8e-4a5b-4f3c-9a43-1c1d2e3f4a5b");

            public void SendAll()
            {
                var service = new MessagingService();
                service.Initialize("site-one");
                service.SendCopyAndCommitRequest(Correlation, new List<string> { "data/Revision/templates/a.courier" }, "Saved a template", "editor@example.org", "Ed Itor");
                service.SendRemoveAndCommitRequest(Correlation, new List<string> { "data/Revision/templates/b.courier" }, "Deleted a template", "editor@example.org", "Ed Itor");
                service.SendTrackingRequest(Correlation, TrackingActions.Failed, TrackingLabels.DuplicateAlias);
                // The label is left out so that the default label can be checked on the receiving
                // side.
                service.SendRetryTrackingRequest(Correlation, TrackingActions.Retry);
            }
        }
    }
}
