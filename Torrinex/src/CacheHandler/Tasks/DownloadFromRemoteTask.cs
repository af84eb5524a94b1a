/*
 * Downloads items from the source repository into one folder per provider under the file system's
 * restore-data folder, writing each packaged item to disk as a serialized file. Run chooses
 * providers, deletes old restore subfolders and opens sessions. It then walks each provider's root
 * items and their descendants in batches through ProcessItemIds, which collects child dependencies
 * in _orphans for the recursive ProcessOrphans to fetch afterwards. filesToAdd, shared by every
 * call, maps lowercased written paths to names so no package is written twice. Progress counters
 * change only through the locked UpdateMessage, while a nested background task feeds item names
 * into CurrentActivity once a second.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading;
using Torrinex.CacheHandler.FileSystems;
using Umbraco.Core.IO;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.Core.Interfaces;
using Umbraco.Courier.Core.Logging;
using Umbraco.Courier.Core.Serialization;
using Umbraco.Courier.Core.Tasks;
using Umbraco.Courier.Core.ProviderModel;
using System.Linq;
using ExecutionContext = Umbraco.Courier.Core.ExecutionContext;

namespace Torrinex.CacheHandler.Tasks
{
    public class DownloadFromRemoteTask : BaseRevisionTask
    {
        /// <summary>
        /// Static, so progress updates from the download thread and the UI runner thread are
        /// serialized, and so are those of any other instance of this class.
        /// </summary>
        private static readonly object MessageLocker = new object();
        private readonly IFileSystem _fileSystem;
        private readonly bool _includeResources;
        private readonly IEnumerable<Guid> _providers;
        /// <summary>
        /// Child dependency ids found while packaging, with their names, waiting to be downloaded;
        /// ProcessOrphans snapshots and clears it, and ProcessItemIds refills it.
        /// </summary>
        private readonly Dictionary<ItemIdentifier, string> _orphans;
        /// <summary>
        /// Only one queued UI runner is tracked, in _currentThrottledUiRunner; each new one
        /// replaces and stops the previous one.
        /// </summary>
        private BackgroundTaskRunner<ThrottledUiRunnerTask> _throttledUiRunner = new BackgroundTaskRunner<ThrottledUiRunnerTask>(false, false);
        private ThrottledUiRunnerTask _currentThrottledUiRunner = null;

        public DownloadFromRemoteTask(ExecutionContext ctx, Repository source, Repository destination, IFileSystem fileSystem, string revisionAlias, IEnumerable<Guid> providers = null, bool includeResources = false)
            : base(ctx, source, destination)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (fileSystem == null)
            {
                throw new ArgumentNullException("fileSystem");
            }
            _fileSystem = fileSystem;
            _providers = providers;
            _includeResources = includeResources;
            _orphans = new Dictionary<ItemIdentifier, string>();
            TaskDescription = "Downloading content and media from Umbraco Cloud";
            CurrentActivity = "Connecting...";
            //ensure that the revision alias is carried over to the new one
            RevisionAlias = revisionAlias;
        }

        public override void Run()
        {
            var filesToAdd = new Dictionary<string, string>();

            ItemProvider[] providers;
            // Ids that resolve to no provider are dropped, so a list of only unknown ids gives an
            // empty array and downloads nothing rather than falling back to every provider.
            if (_providers != null && _providers.Any())
            {
                //use the specified providers
                providers = _providers
                    .Select(x => ItemProviderCollection.Instance.GetProvider(x, ExecutionContext))
                    .Where(x => x != null).ToArray();
            }
            else
            {
                //use each available provider
                providers = ItemProviderCollection.Instance.GetProviders(ExecutionContext).ToArray();
            }

            //cleanup restore data
            if (System.IO.Directory.Exists(_fileSystem.AbsoluteRestoreDataFolderPath))
            {
                // Only subfolders are deleted; files lying directly in the restore-data folder
                // stay.
                foreach (var dir in System.IO.Directory.GetDirectories(_fileSystem.AbsoluteRestoreDataFolderPath))
                {
                    System.IO.Directory.Delete(dir, true);
                }
            }

            // Opened before any packaging call on the source provider below, keyed by the
            // execution context id.
            OpenSessions(ExecutionContext.UniqueId);

            // process all the available providers
            foreach (var provider in providers)
            {
                var folderPath = System.IO.Path.Combine(_fileSystem.AbsoluteRestoreDataFolderPath, provider.ExtractionDirectory);
                System.IO.Directory.CreateDirectory(folderPath);
                var items = RootItems(provider);
                ProcessItems(provider, folderPath, items, filesToAdd);
            }

            // process all the orphans now (any related items we were missing earlier)
            ProcessOrphans(filesToAdd);

            // When CompletedRevisionItems is zero or more, returning total never passes
            // UpdateMessage's bound check, so this call only sets the text; the next line sets the
            // count directly.
            UpdateMessage("Download completed", (total, completed) => total);
            CompletedRevisionItems = TotalRevisionItems;

            // Commit is paired with the destination session, which OpenSessions opens only in this
            // same case.
            if (_includeResources)
            {
                //ensures any resources are flushed to disk
                Destination.Provider.Commit(ExecutionContext.UniqueId);
            }
        }

        /// <summary>
        /// Downloads queued child dependencies grouped by provider, then calls itself, because the
        /// items packaged here can queue further orphans; recursion stops on a pass that finds
        /// _orphans empty.
        /// </summary>
        private void ProcessOrphans(Dictionary<string, string> filesToAdd)
        {
            CourierLogHelper.Debug<DownloadFromRemoteTask>("ProcessOrphans, filesToAdd: " + filesToAdd.Count);

            //group by the provider ID, so we can create the correct subfolder for the provider
            var orphans = _orphans;
            if (orphans.Count > 0)
            {
                // ToArray materializes the query before _orphans is cleared and then refilled by
                // ProcessItemIds; enumerating the dictionary lazily while it changes would fail or
                // see nothing.
                var groupedOrphans = orphans
                    .Select(x => new {provider = ItemProviderCollection.Instance.GetProvider(x.Key.ProviderId, ExecutionContext), id = x.Key})
                    .GroupBy(x => x.provider)
                    .ToArray();
                _orphans.Clear();
                foreach (var group in groupedOrphans)
                {
                    //each group is the provider as the key, and the IDs to download
                    var provider = group.Key;
                    // Orphans whose provider id resolves to nothing are dropped, since _orphans
                    // was already cleared.
                    if (provider != null)
                    {
                        var folderPath = System.IO.Path.Combine(_fileSystem.AbsoluteRestoreDataFolderPath, provider.ExtractionDirectory);
                        System.IO.Directory.CreateDirectory(folderPath);
                        foreach (var itemIdBatch in group.Select(x => x.id).InGroupsOf(Umbraco.Courier.Core.Settings.BatchSize))
                        {
                            var itemIds = itemIdBatch.ToArray();

                            // Only the first 100 ids of the batch are cycled as activity messages.
                            RunThrottledUiActivityUpdate(itemIds.Take(100).Select(x => x.Id).ToArray(), "Downloading remaining files (this may take some time) ... Id: ");

                            // Example: current 40, addedItems 10, and the UI runner has meanwhile
                            // raised completed to 43; the delta is 50 - 43 = 7, so the count lands
                            // on the real 50, provided 50 stays below the total.
                            var current = CompletedRevisionItems;
                            var addedItems = ProcessItemIds(folderPath, itemIds, filesToAdd);
                            UpdateMessage(null, (total, completed) => current + addedItems - completed);
                        }
                    }
                }
                //check for any orphans once again
                ProcessOrphans(filesToAdd);
            }
        }

        /// <summary>
        /// Counts a provider's root items and every descendant into the total, then packages each
        /// root with its descendants in batches; any failure is logged and rethrown, ending Run.
        /// </summary>
        private void ProcessItems(ItemProvider provider, string folderPath, SystemItem[] items, Dictionary<string, string> filesToAdd)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            if (String.IsNullOrWhiteSpace(folderPath))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", "folderPath");
            }
            // No roots means no UI runner is started and the totals stay unchanged.
            if (items.Length == 0)
            {
                return;
            }
            RunThrottledUiActivityUpdate(items, "Downloading ");
            TotalRevisionItems += items.Length;
            foreach (var systemItem in items)
            {
                // Starts with the root itself; the HashSet drops repeated ids, going by
                // ItemIdentifier's equality.
                var childIds = new HashSet<ItemIdentifier> { systemItem.ItemId };
                if (systemItem.HasChildren)
                {
                    var descendants = Descendants(systemItem.ItemId);
                    RunThrottledUiActivityUpdate(descendants.Take(100).ToArray(), "Downloading ");
                    foreach (var descendant in descendants)
                    {
                        childIds.Add(descendant.ItemId);
                    }
                }
                TotalRevisionItems += (childIds.Count - 1);

                //loop through the descendants and request each item to write to disk individually so we don't max out on request size 

                try
                {
                    // Batches of Settings.BatchSize keep each package request small.
                    foreach (var itemIdBatch in childIds.InGroupsOf(Umbraco.Courier.Core.Settings.BatchSize))
                    {
                        var current = CompletedRevisionItems;
                        var addedItems = ProcessItemIds(folderPath, itemIdBatch.ToArray(), filesToAdd);
                        UpdateMessage(null, (total, completed) => current + addedItems - completed);
                    }
                }
                catch (Exception e)
                {
                    CourierLogHelper.Error<DownloadFromRemoteTask>(provider.Name + " could not process all items for this batch", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// This method is used to process the progress messages, it's threadsafe and will only process messages if the number of calls thus far
        /// will not bypass the 'total' number of items that were allocated to be processed for the task. Since this class is processing more than
        /// one set of 'items' there are cases when a progress message may report more items than were actually formerly counted when the recursive
        /// nature of the code may be processing items later than expected.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="updatedCount"></param>
        /// <returns>
        /// The number of updated items (if zero, then no updates were assigned)
        /// </returns>
        /// <remarks>
        /// The locking only matters for the incrementing of items, the event triggers can happen whenever.
        /// </remarks>
        private int UpdateMessage(string message, Func<int, int, int> updatedCount)
        {

            if (updatedCount == null)
            {
                throw new ArgumentNullException("updatedCount");
            }
            // The counter check and increment must be atomic against the UI runner, which calls
            // this from another thread.
            lock (MessageLocker)
            {
                if (!String.IsNullOrWhiteSpace(message))
                {
                    CurrentActivity = message;
                }
                // Once completed has reached the total, no further increments are made.
                if (CompletedRevisionItems < TotalRevisionItems)
                {
                    int updatedItems = updatedCount(TotalRevisionItems, CompletedRevisionItems);
                    // The strict comparison keeps completed below total: total 100, completed 95
                    // and a delta of 5 gives 100, which is rejected, so 0 is returned.
                    if (((CompletedRevisionItems + updatedItems) < TotalRevisionItems))
                    {
                        CompletedRevisionItems += updatedItems;
                        return updatedItems;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Disposing the previous runner sets its stop flag, so its loop ends at its next check and
        /// only the newest list is cycled.
        /// </summary>
        private void RunThrottledUiActivityUpdate(SystemItem[] items, string prefixMessage)
        {
            if (_currentThrottledUiRunner != null)
            {
                _currentThrottledUiRunner.Dispose();
                _currentThrottledUiRunner = null;
            }
            _currentThrottledUiRunner = new ThrottledUiRunnerTask(items, this, prefixMessage);
            _throttledUiRunner.Add(_currentThrottledUiRunner);
        }

        /// <summary>
        /// Same as the overload above, for plain id strings.
        /// </summary>
        private void RunThrottledUiActivityUpdate(string[] items, string prefixMessage)
        {
            if (_currentThrottledUiRunner != null)
            {
                _currentThrottledUiRunner.Dispose();
                _currentThrottledUiRunner = null;
            }
            _currentThrottledUiRunner = new ThrottledUiRunnerTask(items, this, prefixMessage);
            _throttledUiRunner.Add(_currentThrottledUiRunner);
        }


        /// <summary>
        /// Creates packages for the ids, writes them to disk and keeps track of any child items to be exported (children that were not pre-selected
        /// to get package)
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="itemIds"></param>
        /// <returns>
        /// returns the number of items that were packaged
        /// </returns>
        private int ProcessItemIds(string folderPath, ItemIdentifier[] itemIds, Dictionary<string, string> filesToAdd)
        {
            // Packages the batch; for each item not yet written it transfers resources if asked,
            // saves the file, records paths and queues child dependencies as orphans.
            var packaged = PackageItems(itemIds);
            foreach (var item in packaged)
            {
                // The file name comes from the sanitized item id plus the configured extension.
                var fileName = Umbraco.Courier.Core.Helpers.IO.SanitizeFileName(item.ItemId.Id) + "." + Umbraco.Courier.Core.Settings.fileExt;
                var packagePath = System.IO.Path.Combine(folderPath, fileName);
                // If a package path was already written, under any casing, the item is skipped
                // entirely. That means its resources and child dependencies are not gathered a
                // second time.
                if (filesToAdd.ContainsKey(packagePath.ToLower()) == false)
                {
                    // Resources are moved to the destination before the item is serialized on the
                    // next lines.
                    if (_includeResources)
                    {
                        ProcessRemoteResources(item);
                    }
                    byte[] rawDestination = Serializer.Serialize(item, item.GetType());
                    _fileSystem.CopyBlobToDestination(rawDestination, packagePath);
                    // Stored lowercased to match the ContainsKey check above.
                    filesToAdd[packagePath.ToLower()] = item.Name;
                    foreach (var res in item.Resources)
                    {
                        // Resource paths are recorded too, mapped to absolute paths and lowercased
                        // like the package paths.
                        filesToAdd[Context.Current.MapPath(res.PackageFromPath).ToLower()] = res.Name;
                    }

                    //lastly, gather up any child items that would not have been downloaded

                    var childItems = item.Dependencies.Where(x => x.IsChild).ToArray();
                    // The total grows by every child dependency, including ones already queued in
                    // _orphans.
                    TotalRevisionItems += childItems.Length;
                    foreach (var childItem in childItems)
                    {
                        // Each child id is queued only once, keeping the first name seen.
                        if (!_orphans.ContainsKey(childItem.ItemId))
                        {
                            _orphans.Add(childItem.ItemId, childItem.Name);
                        }
                    }
                }
            }
            // Counts every packaged item, including ones skipped as already written.
            return packaged.Length;
        }




        private Item[] PackageItems(params ItemIdentifier[] ids)
        {
            // The cast through object throws InvalidCastException if the source provider does not
            // implement IPackagingTarget2.
            return ((IPackagingTarget2)(object)Source.Provider).Package(ids);
        }

        private SystemItem[] Descendants(ItemIdentifier itemId)
        {
            return ((IPackagingTarget2)(object)Source.Provider).GetDescendants(itemId);
        }

        private SystemItem[] RootItems(ItemProvider provider)
        {
            return Source.Provider.GetRootItems(provider.Id);
        }

        private void ProcessRemoteResources(Item item)
        {
            foreach (Resource resource in item.Resources)
            {
                // A resource is fetched only when no file exists yet at its mapped extract path.
                string sanitizedPath = IOHelper.MapPath(resource.ExtractToPath);
                if (!System.IO.File.Exists(sanitizedPath))
                {
                    resource.ResourceContents = Source.Provider.GetResourceContents(item.ItemId, typeof(Item), resource, "");
                    CurrentActivity = "Downloading resource " + resource.ExtractToPath;
                    // When no contents come back, nothing is transferred for that resource.
                    if (resource.ResourceContents != null)
                    {
                        var resourceTransfer = new ResourceTransfer
                        {
                            Resource = resource,
                            OverWrite = true
                        };
                        resourceTransfer.SetItemType(item.GetType());
                        resourceTransfer.ItemID = item.ItemId;

                        Destination.Provider.TransferResource(resourceTransfer);

                        //Don't need this after upload, so ditch it
                        resource.ResourceContents = null;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the source session, turning an error whose message mentions
        /// SecurityHelper.ValidateUser into an AuthenticationException; other errors are rethrown
        /// unchanged. The destination session is opened only when resources are included.
        /// </summary>
        private void OpenSessions(string session)
        {
            try
            {
                Source.Provider.OpenSession(session);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("SecurityHelper.ValidateUser"))
                {
                    throw new AuthenticationException("Invalid username or password on remote site");
                }
                throw;
            }
            if (_includeResources)
            {
                Destination.Provider.OpenSession(session);
            }
        }

        public override void Cancel()
        {
        }

        /// <summary>
        /// The UI pump is stopped before the base class is disposed.
        /// </summary>
        public override void Dispose()
        {
            StopUiMsgPump();
            base.Dispose();
        }

        private void StopUiMsgPump()
        {
            if (_currentThrottledUiRunner != null)
            {
                _currentThrottledUiRunner.Dispose();
                _currentThrottledUiRunner = null;
            }
            // ShutDown and Stop(true) end the background runner; the field is then set to null.
            _throttledUiRunner.ShutDown();
            _throttledUiRunner.Stop(true);
            _throttledUiRunner = null;
        }


        /// <summary>
        /// Background task that walks a list of item names or id strings, writing each one with a
        /// prefix into the download task's CurrentActivity and nudging its completed count forward
        /// by a small random step, with a one second pause after each message.
        /// </summary>
        private class ThrottledUiRunnerTask : IBaseTask
        {
            private SystemItem[] _items;
            private readonly string[] _messages;
            private readonly DownloadFromRemoteTask _dlTask;
            private readonly string _prefixMessage;
            private readonly Random _rnd = new Random();
            /// <summary>
            /// Guards _stop, and Stop also takes its write lock while clearing _items.
            /// </summary>
            private readonly ReaderWriterLockSlim _stopLock = new ReaderWriterLockSlim();
            private bool _stop;

            private bool StopValue
            {
                get
                {
                    try
                    {
                        _stopLock.EnterReadLock();
                        return _stop;
                    }
                    finally
                    {
                        _stopLock.ExitReadLock();
                    }
                }
                set
                {
                    try
                    {
                        _stopLock.EnterWriteLock();
                        _stop = value;
                    }
                    finally
                    {
                        _stopLock.ExitWriteLock();
                    }
                }
            }

            public ThrottledUiRunnerTask(SystemItem[] items, DownloadFromRemoteTask dlTask, string prefixMessage)
            {
                if (items == null)
                {
                    throw new ArgumentNullException("items");
                }
                if (dlTask == null)
                {
                    throw new ArgumentNullException("dlTask");
                }
                if (prefixMessage == null)
                {
                    throw new ArgumentNullException("prefixMessage");
                }
                _items = items;
                _dlTask = dlTask;
                _prefixMessage = prefixMessage;
                UniqueId = Guid.NewGuid();
            }

            public ThrottledUiRunnerTask(string[] items, DownloadFromRemoteTask dlTask, string prefixMessage)
            {
                if (items == null)
                {
                    throw new ArgumentNullException("items");
                }
                if (dlTask == null)
                {
                    throw new ArgumentNullException("dlTask");
                }
                if (prefixMessage == null)
                {
                    throw new ArgumentNullException("prefixMessage");
                }
                _messages = items;
                _dlTask = dlTask;
                _prefixMessage = prefixMessage;
                UniqueId = Guid.NewGuid();
            }

            /// <summary>
            /// Run enumerates the array it read when it started, so a running loop ends on its
            /// StopValue check rather than on _items being cleared here.
            /// </summary>
            public void Stop()
            {
                if (StopValue == false)
                {
                    if (_items != null)
                    {
                        try
                        {
                            _stopLock.EnterWriteLock();
                            _items = null;
                        }
                        finally
                        {
                            _stopLock.ExitWriteLock();
                        }
                    }
                }

                StopValue = true;
            }

            public void Dispose()
            {
                Stop();
            }

            /// <summary>
            /// Item names are relayed first, then plain messages; null entries are logged and
            /// skipped, and a raised stop flag ends either loop.
            /// </summary>
            public void Run()
            {
                if (StopValue)
                {
                    return;
                }

                if (_items != null)
                {
                    foreach (var item in _items)
                    {
                        if (StopValue)
                        {
                            break;
                        }

                        if (item == null)
                        {
                            CourierLogHelper.Debug<DownloadFromRemoteTask>("Item in items[] is null - skipping.");
                            continue;
                        }

                        UpdateMessage(item.Name);
                    }
                }

                if (_messages != null)
                {
                    foreach (var msg in _messages)
                    {
                        if (StopValue)
                        {
                            return;
                        }

                        if (msg == null)
                        {
                            CourierLogHelper.Debug<DownloadFromRemoteTask>("Item in messages[] is null - skipping.");
                            continue;
                        }

                        UpdateMessage(msg);
                    }
                }
            }


            private void UpdateMessage(string msg)
            {
                if (String.IsNullOrWhiteSpace(msg))
                {
                    return;
                }
                if (_dlTask == null)
                {
                    return;
                }

                // The download task calls this delegate only while completed is below total, so
                // itemsLeft is at least 1.
                _dlTask.UpdateMessage(_prefixMessage + msg, (total, completed) =>
                {
                    //total msgs to relay
                    var itemsLeft = total - completed;
                    //some random speed to tick through these messages, we don't want to just update the UI with every message since there could
                    // be massive amounts of messages and we will just overload the UI and also do nothing
                    var speedIncrement = _rnd.Next(1, Convert.ToInt32(Math.Ceiling(itemsLeft / 200.0)));
                    return speedIncrement;
                });


                // This caps updates at one message a second, so a stop request takes effect within
                // about a second.
                Thread.Sleep(1000);
            }

            public Guid UniqueId { get; private set; }
        }
    }
}
