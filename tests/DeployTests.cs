/*
 * Drives a full deploy inside a running site and checks what it leaves behind in the database, in
 * files and in the tracking sent. Each test starts from a fresh test database, creates a site, and
 * runs a SiteObject subclass inside that site. Deploys first checks that a deploy with duplicate
 * aliases is refused. It then removes the duplicate, deploys again, and waits for the imported
 * user, the renamed user file and the schema entity. DeploysBrokenRevision plants an item file
 * that cannot be read and uses RecordingMessagingService to check the exact sequence of a retry
 * followed by a final failure. WriteItem serializes a Courier item into the cache data folder, and
 * the other test files reuse it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Managers;
using Torrinex.CacheHandler.Messaging;
using Umbraco.Core;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Serialization;
using Umbraco.Courier.ItemProviders;
using Xunit;
using File = System.IO.File;
using TrackingActions = Torrinex.CacheHandler.Messaging.TrackingActions;
using TrackingLabels = Torrinex.CacheHandler.Messaging.TrackingLabels;

namespace Torrinex.Tests
{
    public class DeployTests
    {
        [Fact]
        public void A_deploy_marker_imports_the_users_and_extracts_the_revision()
        {
            // The database is reset before the site is created, so the site's code in Run starts
            // on an empty database.
            TestDatabase.Fresh();
            var site = Site.Create();
            site.Create<Deploys>().Run();
        }

        [Fact]
        public void A_failing_extraction_is_retried_once_then_marked_failed()
        {
            TestDatabase.Fresh();
            var site = Site.Create();
            site.Create<DeploysBrokenRevision>().Run();
        }

        /// <summary>
        /// Runs in the site's application domain, so AppDomain.CurrentDomain.BaseDirectory is the
        /// site root that FileSystem is built on.
        /// </summary>
        public class Deploys : SiteObject
        {
            public void Run()
            {
                var fileSystem = new FileSystem(AppDomain.CurrentDomain.BaseDirectory);
                var key = Guid.NewGuid();
                // This item and the next share the Name and Alias "news" but have different keys,
                // so the first Deploy below finds a duplicate alias.
                WriteItem(fileSystem, "documenttypes", new DocumentType { ItemId = new ItemIdentifier(key.ToString(), ItemProviderIds.documentTypeItemProviderGuid), Name = "News", Alias = "news", UniqueId = key });
                var twin = Guid.NewGuid();
                WriteItem(fileSystem, "documenttypes", new DocumentType { ItemId = new ItemIdentifier(twin.ToString(), ItemProviderIds.documentTypeItemProviderGuid), Name = "News", Alias = "news", UniqueId = twin });
                Directory.CreateDirectory(fileSystem.AbsoluteBackofficeUserFolder);
                // The user file carries both a HashedPasword and a ModernHashedPasword value; the
                // assertion on userPassword shows which of the two the import keeps.
                File.WriteAllText(Path.Combine(fileSystem.AbsoluteBackofficeUserFolder, "jane.courier"),
                    "{\"Name\":\"Jane\",\"Email\":\"jane@example.org\",\"UserType\":\"editor\",\"HashedPasword\":\"legacy\",\"ModernHashedPasword\":\"modern\"}");
                // The marker is empty because only its existence asks for a deploy; the final
                // checks expect it to be gone.
                File.WriteAllText(fileSystem.AbsoluteDeployMarkerPath, string.Empty);
                // The host opens its database at start, before the first deploy.
                var database = ApplicationContext.EnsureContext().DatabaseContext.Database;

                var deployManager = new DeployManager(fileSystem, null, true);
                // A deploy refused for duplicate aliases leaves the way open for the next one.
                Assert.Throws<InvalidDataException>(() => deployManager.Deploy());
                // Deleting the twin's file leaves one "news" document type. The marker is written
                // again so the second Deploy does not depend on what the refused deploy left in
                // place.
                File.Delete(Path.Combine(fileSystem.AbsoluteCacheDataFolderPath, "documenttypes", twin + ".courier"));
                File.WriteAllText(fileSystem.AbsoluteDeployMarkerPath, string.Empty);
                deployManager.Deploy();

                // The work can finish after Deploy returns, so each result is polled with WaitFor
                // rather than read at once.
                TestDatabase.WaitFor(() => File.Exists(fileSystem.AbsoluteDeployCompleteMarkerPath), "deploy-complete");
                TestDatabase.WaitFor(() => database.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoUser WHERE userEmail = @0", "jane@example.org") == 1, "the imported user");
                var userId = database.ExecuteScalar<int>("SELECT id FROM umbracoUser WHERE userEmail = @0", "jane@example.org");
                // The stored password is the legacy hash ("legacy"), not the modern one.
                Assert.Equal("legacy", database.ExecuteScalar<string>("SELECT userPassword FROM umbracoUser WHERE id = @0", userId));
                // An imported user file is renamed with a leading underscore, and the original
                // name no longer exists.
                TestDatabase.WaitFor(() => File.Exists(Path.Combine(fileSystem.AbsoluteBackofficeUserFolder, "_jane.courier")), "the renamed user file");
                Assert.False(File.Exists(Path.Combine(fileSystem.AbsoluteBackofficeUserFolder, "jane.courier")));
                // The user is granted exactly the apps in ActivationManager.BackofficeApps; both
                // sides are sorted so the order of grants does not matter.
                Assert.Equal(ActivationManager.BackofficeApps.OrderBy(a => a), database.Fetch<string>("SELECT app FROM umbracoUser2app WHERE [user] = @0 ORDER BY app", userId));
                // Only the kept document type's key is checked, because the twin's file was
                // deleted before the successful deploy.
                Assert.Contains(ApplicationContext.Current.Services.SchemaEntities, e => e.Key == key);
                Assert.False(File.Exists(fileSystem.AbsoluteDeployMarkerPath));
                Assert.True(Directory.Exists(fileSystem.AbsoluteCacheDataFolderPath));
            }
        }

        /// <summary>
        /// Plants one unreadable item so that extraction fails, and records what the deploy
        /// reports.
        /// </summary>
        public class DeploysBrokenRevision : SiteObject
        {
            public void Run()
            {
                var fileSystem = new FileSystem(AppDomain.CurrentDomain.BaseDirectory);
                var folder = Path.Combine(fileSystem.AbsoluteCacheDataFolderPath, "documenttypes");
                Directory.CreateDirectory(folder);
                // "<NotAnItem />" cannot be deserialized as a document type, so extraction of this
                // folder fails.
                File.WriteAllText(Path.Combine(folder, Guid.NewGuid() + ".courier"), "<NotAnItem />");
                File.WriteAllText(fileSystem.AbsoluteDeployMarkerPath, string.Empty);
                var messaging = new RecordingMessagingService();

                new DeployManager(fileSystem, messaging, true).Deploy();

                // The wait ends once the second "retry" entry appears. The expected order is the
                // retry being scheduled, then the failure of that retry being reported on both the
                // tracking and the retry channels.
                TestDatabase.WaitFor(() => messaging.Tracked.Count(t => t.StartsWith("retry")) == 2, "the retried deploy to fail");
                Assert.Equal(new[] { "retry Retry Unknown", "track Failed Unknown", "retry Failed Unknown" }, messaging.Tracked);
                Assert.True(File.Exists(fileSystem.AbsoluteDeployFailedMarkerPath));
                // Neither a retry marker nor a progress marker is left, so no further deploy is
                // pending after the failure.
                Assert.False(File.Exists(Path.Combine(fileSystem.AbsoluteDataFolderPath, "deploy-retry")));
                Assert.False(File.Exists(fileSystem.AbsoluteDeployProgressMarkerPath));
            }
        }

        /// <summary>
        /// The file name is item.ItemId.Id plus ".courier", so ItemId must be set before the call.
        /// The item is serialized with its runtime type so that derived fields are kept.
        /// </summary>
        internal static void WriteItem(IFileSystem fileSystem, string directory, Item item)
        {
            var folder = Path.Combine(fileSystem.AbsoluteCacheDataFolderPath, directory);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, item.ItemId.Id + ".courier"), Serializer.Serialize(item, item.GetType()));
        }
    }

    /// <summary>
    /// Keeps the tracking requests it is sent, in order.
    /// </summary>
    internal class RecordingMessagingService : IMessagingService
    {
        /// <summary>
        /// Entries look like "track Failed Unknown": the channel, then the action name, then the
        /// label name. Adds take a lock on the list so that concurrent senders do not interleave.
        /// </summary>
        public readonly List<string> Tracked = new List<string>();

        /// <summary>
        /// Copy and remove requests are accepted and dropped; only tracking is recorded.
        /// </summary>
        public void SendCopyAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName)
        {
        }

        public void SendRemoveAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName)
        {
        }

        /// <summary>
        /// The label defaults to Courier, so SendTrackingRequest(id, TrackingActions.Succeeded)
        /// records "track Succeeded Courier".
        /// </summary>
        public void SendTrackingRequest(Guid correlationId, TrackingActions action, TrackingLabels trackingLabel = TrackingLabels.Courier)
        {
            lock (Tracked)
                Tracked.Add("track " + action + " " + trackingLabel);
        }

        /// <summary>
        /// The "retry" prefix keeps retry tracking apart from ordinary tracking in the same list.
        /// </summary>
        public void SendRetryTrackingRequest(Guid correlationId, TrackingActions action, TrackingLabels trackingLabel = TrackingLabels.Courier)
        {
            lock (Tracked)
                Tracked.Add("retry " + action + " " + trackingLabel);
        }
    }
}
