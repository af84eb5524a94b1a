/*
 * Rebuilds the on-disk item cache by repackaging items from the default repository and writing
 * each one as a serialized file under the cache data folder. Both public entry points open an
 * ExecutionContext and a Repository and walk provider items with IterateItems, which clears each
 * item's cache entry and packages it. The walk collects items in a dictionary keyed by item with
 * its provider, and ProcessItems then writes that dictionary out. A full rebuild deletes the whole
 * cache folder between collecting and writing. A provider-specific rebuild can instead delete only
 * the files its revision records for those providers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Cache;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.Core.Interfaces;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Courier.Core.Serialization;
using Torrinex.CacheHandler.FileSystems;
using ExecutionContext = Umbraco.Courier.Core.ExecutionContext;

namespace Torrinex.CacheHandler.Managers
{
    internal class RebuildManager
    {
        private readonly IFileSystem _fileSystem;

        public RebuildManager(IFileSystem fileSystem)
        {
            this._fileSystem = fileSystem;
        }

        public void AllProvidersRebuild(bool includeAll)
        {
            // Items are collected before any file is touched; the folder deletion below happens
            // only after the whole walk has finished.
            var cachedItems = new Dictionary<Item, ItemProvider>();

            using (var ctx = new ExecutionContext())
            {
                using (var source = new Repository(RepositoryProviderCollection.Instance.GetDefault(ctx)))
                {
                    var providers = ItemProviderCollection.Instance.GetProviders(ctx);

                    // Without includeAll, the providers listed in IgnoredContentProviders are left
                    // out; meta providers are dropped in every case.
                    if (!includeAll)
                    {
                        providers = providers.Where(x => !this.IgnoredContentProviders().Contains(x.Id)).ToList();
                    }

                    providers = providers.Where(x => !this.IgnoredMetaProviders().Contains(x.Id)).ToList();

                    foreach (var provider in providers)
                    {
                        var items = provider.AvailableSystemItems();
                        this.IterateItems(items, provider, source, ctx, cachedItems);
                    }

                    // Deleting the whole cache folder before writing means files for items that
                    // were not collected do not survive a full rebuild; ProcessItems recreates
                    // each folder it needs.
                    this.RemoveExistingFiles();
                    this.ProcessItems(cachedItems);
                }
            }
        }

        /// <summary>
        /// The recursive delete removes every subfolder and file; a missing folder is left alone.
        /// </summary>
        private void RemoveExistingFiles()
        {
            if (Directory.Exists(_fileSystem.AbsoluteCacheDataFolderPath))
            {
                Directory.Delete(_fileSystem.AbsoluteCacheDataFolderPath, true);
            }
        }

        /// <summary>
        /// This clears the cache for the specified provider ids and their children
        /// </summary>
        /// <param name="removeExistingFilesForProvider"></param>
        /// <param name="providerIds"></param>
        public void SpecificProvidersRebuild(bool removeExistingFilesForProvider, params Guid[] providerIds)
        {
            // Unlike the full rebuild, the requested provider ids are not checked against the
            // ignore lists; only children reached through dependencies are filtered.
            var cachedItems = new Dictionary<Item, ItemProvider>();

            using (var ctx = new ExecutionContext())
            {
                using (var source = new Repository(RepositoryProviderCollection.Instance.GetDefault(ctx)))
                {
                    //we're going to remove the existing cached files for any of the items for the provider being requested,
                    //we need to do this in here due to how we delete any file for items that no longer exist (data integrity)
                    if (removeExistingFilesForProvider)
                    {
                        // The revision is read from the data folder, but each file path it records
                        // is resolved against the cache data folder, so only the cached copies are
                        // deleted.
                        using (var rev = source.Provider.GetRevision(_fileSystem.AbsoluteDataFolderPath))
                        {
                            foreach (var providerId in providerIds)                            
                            {
                                // Internal files are skipped, only entries whose item belongs to
                                // the current provider id are taken, and a path with no file on
                                // disk is passed over.
                                var items = rev.RevisionCollection.Where(x => x.Value.InternalFile == false && x.Value.ItemId.ProviderId == providerId);
                                foreach (var item in items)
                                {
                                    var localFilePath = Path.Combine(this._fileSystem.AbsoluteCacheDataFolderPath, item.Value.FilePath);
                                    if (File.Exists(localFilePath))
                                        File.Delete(localFilePath);
                                }
                            }

                        }
                    }

                    foreach (var providerId in providerIds)
                    {
                        var provider = ItemProviderCollection.Instance.GetProvider(providerId, ctx);
                        var items = provider.AvailableSystemItems();
                        this.IterateItems(items, provider, source, ctx, cachedItems);
                    }

                    // Files for items not collected in this call are left in place; only collected
                    // items are written.
                    this.ProcessItems(cachedItems);
                }
            }
        }

        /// <summary>
        /// Walks depth-first: it clears an item's cache entry and repackages it, then does the same
        /// for its child dependencies, then for its child items.
        /// </summary>
        private void IterateItems(IEnumerable<SystemItem> systemItems, ItemProvider provider, Repository source, ExecutionContext ctx, Dictionary<Item, ItemProvider> itemsCached)
        {
            foreach (var systemItem in systemItems)
            {
                var itemid = systemItem.ItemId;
                ItemCacheManager.Instance.ClearItem(itemid, provider);
                // we need to package the newest version of this item from source
                var item = source.Provider.Package(itemid);                
                // A null package is skipped, but its child items are still walked.
                if (item != null)
                {
                    itemsCached.Add(item, provider);
                    // Only dependencies flagged IsChild are followed; other dependencies are
                    // neither packaged nor written.
                    var children = item.Dependencies.Where(x => x.IsChild);
                    foreach (var child in children)
                    {
                        this.SendChildToCache(ctx, source.Provider, itemsCached, child.ItemId);
                    }
                }

                if (systemItem.HasChildren)
                {
                    // Child system items come from the same provider and are walked by the same
                    // rules, recursing as deep as the tree goes.
                    var childItems = provider.AvailableSystemItems(systemItem.ItemId);
                    this.IterateItems(childItems, provider, source, ctx, itemsCached);
                }
            }
        }

        /// <summary>
        /// Packages the child item to be cached
        /// </summary>
        /// <param name="ctx">ExecutionContext</param>
        /// <param name="packagingTarget">The source target to package from</param>
        /// <param name="itemsCached">Items so far that have been cached</param>
        /// <param name="id">item to be cached</param>
        private void SendChildToCache(ExecutionContext ctx, IPackagingTarget packagingTarget, Dictionary<Item, ItemProvider> itemsCached, ItemIdentifier id)
        {
            // An id that matches, by ==, one already collected returns here before any clearing or
            // packaging; this check scans the whole dictionary on every call.
            if (itemsCached.Any(x => x.Key.ItemId == id))
                return;

            // Children from ignored content and meta providers are always skipped, even in a full
            // rebuild with includeAll set.
            if (this.IgnoredContentProviders().Contains(id.ProviderId))
                return;

            if (this.IgnoredMetaProviders().Contains(id.ProviderId))
                return;

            // Each child is cleared and stored under its own provider, which can differ from the
            // parent's, so it is written to that provider's extraction folder.
            var childProvider = ItemProviderCollection.Instance.GetProvider(id.ProviderId, ctx);           
            ItemCacheManager.Instance.ClearItem(id, childProvider);
            var childitem = packagingTarget.Package(id);
            if (childitem != null)
            {
                itemsCached.Add(childitem, childProvider);

                var children = childitem.Dependencies.Where(x => x.IsChild);
                foreach (var child in children)
                {
                    this.SendChildToCache(ctx, packagingTarget, itemsCached, child.ItemId);
                }
            }
        }

        private void ProcessItems(Dictionary<Item, ItemProvider> items)
        {
            foreach (var item in items)
            {
                // The file name is the sanitized item id, a dot and Settings.fileExt; all items of
                // one provider share that provider's ExtractionDirectory under the cache data
                // folder.
                var fileName = IO.SanitizeFileName(item.Key.ItemId.Id) + "." + Settings.fileExt;
                var folder = Path.Combine(_fileSystem.AbsoluteCacheDataFolderPath, item.Value.ExtractionDirectory);

                if(!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                var filePath = Path.Combine(folder, fileName);

                // Serialized as its concrete runtime type rather than as Item, then written
                // through the file system.
                var data = Serializer.Serialize(item.Key, item.Key.GetType());
                _fileSystem.CopyBlobToDestination(data, filePath);
            }
        }

        /// <summary>
        /// A new list is built on every call; the filter lambdas above call it once per provider,
        /// and SendChildToCache calls it once per child.
        /// </summary>
        private IEnumerable<Guid> IgnoredContentProviders()
        {
            var ignored = new List<Guid>
            {
                ItemProviderIds.documentItemProviderGuid,
                ItemProviderIds.propertyDataItemProviderGuid,
                ItemProviderIds.mediaItemProviderGuid,
                ItemProviderIds.mediapropertyDataItemProviderGuid,
                ItemProviderIds.FileItemProviderGuid,
                ItemProviderIds.tagRelationsProviderGuid,
                ItemProviderIds.accessItemProviderGuid,    
                ItemProviderIds.redirectUrlItemProviderGuid
            };

            return ignored;
        }

        /// <summary>
        /// Excluded from every full rebuild regardless of includeAll, and from every child walk.
        /// </summary>
        private IEnumerable<Guid> IgnoredMetaProviders()
        {
            var ignored = new List<Guid>
            {
                ItemProviderIds.VersionItemProviderGuid,
                ItemProviderIds.DataIntegrityProviderGuid
            };

            return ignored;
        }
    }
}
