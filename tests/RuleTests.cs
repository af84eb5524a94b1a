/*
 * Tests rules that need no running site. They cover the duplicate-alias validation, event
 * subscription limited to a version window, the text of extraction feedback, and the deploy marker
 * files with the tracking each step sends. Most tests work in a temporary folder through
 * FileSystem. The marker test records tracking with RecordingMessagingService and counts retries
 * through a callback. Source supplies static events whose subscription state is read back by
 * reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Torrinex.CacheHandler;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Managers;
using Torrinex.CacheHandler.Markers;
using Umbraco.Courier.Core;
using Umbraco.Courier.ItemProviders;
using Xunit;
using File = System.IO.File;
using TrackingLabels = Torrinex.CacheHandler.Messaging.TrackingLabels;

namespace Torrinex.Tests
{
    public class RuleTests
    {
        [Fact]
        public void Duplicate_aliases_in_a_provider_folder_fail_the_validation()
        {
            var fileSystem = new FileSystem(TempFolder.Create());
            // The same alias in documenttypes and mediatypes passes, because duplicates are only
            // looked for within one provider folder.
            Write(fileSystem, new DocumentType { Name = "News", Alias = "news", UniqueId = Guid.NewGuid() });
            Write(fileSystem, new MediaType { Name = "News", Alias = "news", UniqueId = Guid.NewGuid() });
            var validation = new CourierFileValidation(fileSystem, null);

            validation.CheckForDuplicateAliases();

            // A second "news" in documenttypes fails the check. The message names the folder, the
            // alias and the later item's name, and the failure text is also written to the
            // deploy-failed marker.
            Write(fileSystem, new DocumentType { Name = "More news", Alias = "news", UniqueId = Guid.NewGuid() });
            var exception = Assert.Throws<InvalidDataException>(() => validation.CheckForDuplicateAliases());
            Assert.Contains("Directory: documenttypes Alias: news Name: More news", exception.Message);
            Assert.Contains("Duplicate aliases found", File.ReadAllText(fileSystem.AbsoluteDeployFailedMarkerPath));
        }

        [Fact]
        public void Events_are_subscribed_only_inside_their_version_window()
        {
            // The manager and the subscriber both run as version 7.2.9, which each window below is
            // compared with.
            var manager = new UmbracoEventManager(new FileSystem(TempFolder.Create()), null, new Version(7, 2, 9), new Assembly[0]);
            var subscriber = new EventSubscriber(manager, new Version(7, 2, 9));

            // From the outcomes: 7.2.9 lies inside [7.0.0, 7.3.0), but not from 7.3.0 onward, and
            // not in [6.0.0, 7.2.9), so the upper bound is exclusive. An event name Source lacks
            // ("Missing") is passed over without an exception.
            subscriber.Subscribe(new Version(7, 0, 0), new Version(7, 3, 0), typeof(Source), "Inside", "SavedEntitiesWithKey");
            subscriber.Subscribe(new Version(7, 3, 0), typeof(Source), "From", "SavedEntitiesWithKey");
            subscriber.Subscribe(new Version(6, 0, 0), new Version(7, 2, 9), typeof(Source), "Before", "SavedEntitiesWithKey");
            subscriber.Subscribe(typeof(Source), "Missing", "SavedEntitiesWithKey");

            Assert.True(Source.IsSubscribed("Inside"));
            Assert.False(Source.IsSubscribed("From"));
            Assert.False(Source.IsSubscribed("Before"));
            // Returning returns bool, and subscribing to it raises ApplicationException.
            Assert.Throws<ApplicationException>(() => subscriber.Subscribe(typeof(Source), "Returning", "SavedEntitiesWithKey"));
        }

        [Fact]
        public void Extraction_feedback_names_the_item_its_provider_and_resources()
        {
            // Processed text never lists resources. Extracting text lists them joined by ", ", and
            // leaves the suffix out when there are none.
            Assert.Equal("Processed [Documents] 'Home'", new ExtractionFeedback { IsProcessed = true, ItemName = "Home", ItemProvider = "Documents", Resources = new[] { "a.jpg" } }.ToString());
            Assert.Equal("Extracting [Media] 'Logo' with resources: logo.png, logo@2x.png", new ExtractionFeedback { ItemName = "Logo", ItemProvider = "Media", Resources = new[] { "logo.png", "logo@2x.png" } }.ToString());
            Assert.Equal("Extracting [Media] 'Logo'", new ExtractionFeedback { ItemName = "Logo", ItemProvider = "Media", Resources = new string[0] }.ToString());
        }

        [Fact]
        public void Deploy_markers_move_through_progress_complete_retry_and_failure()
        {
            var fileSystem = new FileSystem(TempFolder.Create());
            Directory.CreateDirectory(fileSystem.AbsoluteDataFolderPath);
            var messaging = new RecordingMessagingService();
            var retried = 0;
            // The callback counts the retries that the markers start.
            var markers = new DeployMarkerHelper(fileSystem, messaging, () => retried++);
            var retry = Path.Combine(fileSystem.AbsoluteDataFolderPath, "deploy-retry");
            // Lists the file names in the data folder, sorted and joined by commas, so each step's
            // marker set can be compared as one string.
            Func<string> present = () => string.Join(",", Directory.GetFiles(fileSystem.AbsoluteDataFolderPath).Select(Path.GetFileName).OrderBy(n => n));

            markers.Progress<RuleTests>();
            Assert.Equal("deploy-progress", present());
            // Complete replaces progress with deploy-complete and sends only "track Succeeded
            // Courier", because no retry is pending.
            markers.Complete<RuleTests>();
            Assert.Equal("deploy-complete", present());
            Assert.False(markers.NeedsDeploy());

            // A first failure writes deploy-failed and deploy-retry, sends "retry Retry Unknown"
            // and starts the retry callback, which may run later, hence the wait.
            markers.Failed<RuleTests>("broken", new Exception("broken"), Guid.NewGuid());
            Assert.Equal("deploy-failed,deploy-retry", present());
            Assert.True(markers.NeedsDeploy());
            TestDatabase.WaitFor(() => retried == 1, "the retry");

            // A failure while a retry is pending removes deploy-retry and reports "track Failed
            // Unknown" and "retry Failed Unknown", so no second retry follows.
            markers.Failed<RuleTests>("broken again", new Exception("broken again"), Guid.NewGuid(), TrackingLabels.Unknown);
            Assert.Equal("deploy-failed", present());

            // With Guid.Empty and DuplicateAlias, only "track Failed DuplicateAlias" is sent and
            // no retry starts. The next failure schedules a retry again, and Complete then reports
            // success on both channels and clears deploy-retry.
            markers.Failed<RuleTests>("invalid", new Exception("invalid"), Guid.Empty, TrackingLabels.DuplicateAlias);
            markers.Progress<RuleTests>();
            markers.Failed<RuleTests>("broken", new Exception("broken"), Guid.NewGuid());
            markers.Complete<RuleTests>();
            Assert.Equal("deploy-complete", present());
            Assert.False(File.Exists(retry));
            Assert.Equal(new[]
            {
                "track Succeeded Courier",
                "retry Retry Unknown", "track Failed Unknown", "retry Failed Unknown",
                "track Failed DuplicateAlias",
                "retry Retry Unknown", "track Succeeded Courier", "retry Succeeded Courier"
            }, messaging.Tracked);
        }

        private static void Write(IFileSystem fileSystem, ContentTypeBase item)
        {
            // Only MediaType goes to mediatypes; every other type is written to documenttypes.
            var folder = item is MediaType ? "mediatypes" : "documenttypes";
            item.ItemId = new ItemIdentifier(item.UniqueId.ToString(), Guid.Empty);
            DeployTests.WriteItem(fileSystem, folder, item);
        }

        /// <summary>
        /// IsSubscribed looks up the private static field behind each field-like event, which has
        /// the event's name; a non-null value means a handler is attached.
        /// </summary>
        public static class Source
        {
            public static event EventHandler Inside;
            public static event EventHandler From;
            public static event EventHandler Before;
            public static event Func<object, EventArgs, bool> Returning;

            public static bool IsSubscribed(string name)
            {
                return typeof(Source).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null) != null;
            }
        }
    }
}
