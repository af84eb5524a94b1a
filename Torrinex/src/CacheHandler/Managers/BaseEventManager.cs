/*
 * Gives derived event managers two operations on Courier item caches, and each ends in work queued
 * on the singleton TaskManager. ClearCache walks each given identifier and, depth first, every
 * child dependency of its cached item. It clears each item from ItemCacheManager and queues one
 * DeleteItemTask per item, and a shared set keeps a child reached twice from being handled again.
 * SendToCache clears and repackages each identifier and its child dependencies from the default
 * repository provider into one dictionary, then queues a single ItemTask for the whole set. Both
 * tag their tasks with the current back-office user's email and name, or empty strings when there
 * is no user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Messaging;
using Torrinex.CacheHandler.Tasks;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Membership;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Cache;
using Umbraco.Courier.Core.Interfaces;
using Umbraco.Courier.Core.Logging;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Courier.ItemProviders;
using Item = Umbraco.Courier.Core.Item;
using Media = Umbraco.Courier.ItemProviders.Media;

namespace Torrinex.CacheHandler.Managers
{
    /// <summary>
    /// A base event manager.
    /// </summary>
    public abstract class BaseEventManager
    {
        /// <summary>
        /// Both fields are handed unchanged to every task this class queues.
        /// </summary>
        private readonly IFileSystem _fileSystem;
        private readonly IMessagingService _messagingService;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseEventManager"/> class.
        /// </summary>
        /// <param name="fileSystem">The file system.</param>
        /// <param name="messagingService">The messaging service.</param>
        protected BaseEventManager(IFileSystem fileSystem, IMessagingService messagingService)
        {
            _fileSystem = fileSystem;
            _messagingService = messagingService;
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        /// <param name="ids">The ids.</param>
        /// <param name="name">The name.</param>
        protected void ClearCache<T>(IEnumerable<ItemIdentifier> ids, string name) where T : Item
        {
            // The type argument only supplies the name written into each task's log message; it
            // does not pick a provider or filter the ids.
            ClearCache(typeof(T), ids, name);
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        /// <param name="type">The item type.</param>
        /// <param name="ids">The ids.</param>
        /// <param name="name">The name.</param>
        protected void ClearCache(Type type, IEnumerable<ItemIdentifier> ids, string name)
        {
            // One execution context serves the whole batch and is passed down the recursion, so
            // every provider lookup shares it; it is disposed after all ids are handled.
            using (var ctx = new Umbraco.Courier.Core.ExecutionContext())
            {
                // Each top-level id is added before its children are visited, so a child pointing
                // back at it is skipped. Top-level ids are never checked against the set, so a
                // duplicate in ids, or an id already cleared as a child of an earlier one, is
                // processed again.
                var childrenCleared = new HashSet<ItemIdentifier>();

                foreach (var id in ids)
                {
                    var itemProvider = ItemProviderCollection.Instance.GetProvider(id.ProviderId, ctx);
                    childrenCleared.Add(id);
                    // The cached copy must be read before ClearItem, because its dependency list
                    // is the only source of children here; if nothing is cached, no children are
                    // followed.
                    var cachedItem = ItemCacheManager.Instance.GetItem(id, itemProvider);

                    if (cachedItem != null)
                    {
                        foreach (var dep in cachedItem.Dependencies.Where(x => x.IsChild))
                        {
                            ClearChildCache(ctx, childrenCleared, new [] { dep.ItemId }, dep.Name);
                        }
                    }

                    // Children are cleared and queued before their parent, so for parent P with
                    // child C the delete tasks run in the order C, then P.
                    ItemCacheManager.Instance.ClearItem(id, itemProvider);

                    var log = string.Format("Removing {0}, name: '{1}', id: {2}", type.Name, name, id.Id);
                    // Every item gets its own delete task: two ids with three not yet cleared
                    // children queue five tasks.
                    var task = new DeleteItemTask(_fileSystem, _messagingService, id, itemProvider, log, GetUserEmail(), GetUserName());
                    TaskManager.Instance.Add(task);
                }
            }
        }

        /// <summary>
        /// Clears the cache of the children recursively.
        /// </summary>
        /// <param name="childrenCleared">The children that have been cleared already.</param>
        /// <param name="ids">The ids.</param>
        /// <param name="name">The name.</param>
        private void ClearChildCache(Umbraco.Courier.Core.ExecutionContext ctx, HashSet<ItemIdentifier> childrenCleared, IEnumerable<ItemIdentifier> ids, string name)
        {
            // Unlike the top level, an id already in the shared set is skipped here, which also
            // stops a dependency cycle such as A child of B, B child of A from recursing forever.
            foreach (var id in ids)
            {
                if (childrenCleared.Contains(id) == false)
                {
                    childrenCleared.Add(id);

                    var itemProvider = ItemProviderCollection.Instance.GetProvider(id.ProviderId, ctx);
                    var cachedItem = ItemCacheManager.Instance.GetItem(id, itemProvider);

                    if (cachedItem != null)
                    {
                        foreach (var dep in cachedItem.Dependencies.Where(x => x.IsChild))
                        {
                            ClearChildCache(ctx, childrenCleared, new [] { dep.ItemId }, dep.Name);
                        }
                    }

                    ItemCacheManager.Instance.ClearItem(id, itemProvider);

                    // The log names only the child and its id, not the type passed to ClearCache.
                    var log = string.Format("Removing child dependency cache, name: '{0}', id: {1}", name, id.Id);
                    var task = new DeleteItemTask(_fileSystem, _messagingService, id, itemProvider, log, GetUserEmail(), GetUserName());
                    TaskManager.Instance.Add(task);
                }
            }
        }

        /// <summary>
        /// Clears the cache for children.
        /// </summary>
        /// <param name="entity">The entity.</param>
        protected void ClearCacheForChildren(IContent entity)
        {
            // Recursion reaches every descendant: for a document with child A whose child is B,
            // both of A's identifiers are cleared before B's.
            var children = entity.Children().ToArray();

            foreach (var child in children)
            {
                // Each child is cleared under both its document and its property-data provider
                // ids, built from the same key. Each child gets its own ClearCache call, so the
                // shared set does not carry over between siblings.
                ClearCache<Document>(new [] {
                    new ItemIdentifier(child.Key.ToString(), ProviderIDCollection.documentItemProviderGuid),
                    new ItemIdentifier(child.Key.ToString(), ProviderIDCollection.propertyDataItemProviderGuid)
                }, child.Name);

                ClearCacheForChildren(child);
            }
        }

        /// <summary>
        /// Clears the cache for child media items.
        /// </summary>
        /// <param name="entity">The entity.</param>
        protected void ClearCacheForChildren(IMedia entity)
        {
            var children = entity.Children().ToArray();

            foreach (var child in children)
            {
                // Same walk as the content overload, using the media and media property-data
                // provider ids.
                ClearCache<Media>(new [] {
                    new ItemIdentifier(child.Key.ToString(), ProviderIDCollection.mediaItemProviderGuid),
                    new ItemIdentifier(child.Key.ToString(), ProviderIDCollection.mediapropertyDataItemProviderGuid)
                }, child.Name);

                ClearCacheForChildren(child);
            }
        }

        /// <summary>
        /// Sends the to cache.
        /// </summary>
        /// <param name="ids">The ids.</param>
        /// <param name="name">The name.</param>
        protected void SendToCache<T>(IEnumerable<ItemIdentifier> ids, string name) where T : Item
        {
            SendToCache(typeof(T), ids, name);
        }

        /// <summary>
        /// Sends the to cache.
        /// </summary>
        /// <param name="type">The item type.</param>
        /// <param name="ids">The ids.</param>
        /// <param name="name">The name.</param>
        protected void SendToCache(Type type, IEnumerable<ItemIdentifier> ids, string name)
        {
            // Keyed by the packaged item and holding the provider it came from; every packaged id
            // ends up here and goes out in one ItemTask.
            var itemsCached = new Dictionary<Item, ItemProvider>();

            // The repository wraps the default repository provider for this context, and both are
            // disposed once the single task has been queued.
            using (var ctx = new Umbraco.Courier.Core.ExecutionContext())
            using (var repo = new Repository(RepositoryProviderCollection.Instance.GetDefault(ctx)))
            {
                foreach (var id in ids)
                {
                    // An id already packaged as a child of an earlier one is not packaged again.
                    if (itemsCached.Any(x => x.Key.ItemId == id))
                    {
                        continue;
                    }

                    var itemProvider = ItemProviderCollection.Instance.GetProvider(id.ProviderId, ctx);
                    // The cache entry is cleared before packaging, whether or not packaging then
                    // returns an item.
                    ItemCacheManager.Instance.ClearItem(id, itemProvider);

                    // A null package leaves the id out of the task and its children unvisited.
                    var package = repo.Provider.Package(id);

                    if (package != null)
                    {
                        itemsCached.Add(package, itemProvider);

                        foreach (var dep in package.Dependencies.Where(x => x.IsChild))
                        {
                            // Items are added parent first, depth first: parent P with child C and
                            // grandchild G are added as P, C, G.
                            SendChildToCache(ctx, repo.Provider, itemsCached, new [] { dep.ItemId }, dep.Name);
                        }
                    }
                }

                // The log names only the type and the name passed in, even when the task carries
                // many ids and children, and the task is queued even if nothing was packaged.
                var log = string.Format("Adding {0} '{1}'", type.Name, name);
                var task = new ItemTask(_fileSystem, _messagingService, itemsCached, log, GetUserEmail(), GetUserName());
                TaskManager.Instance.Add(task);
            }
        }

        /// <summary>
        /// Gets the current user.
        /// </summary>
        private IUser GetCurrentUser()
        {
            // Returns null instead of throwing when there is no current Umbraco context or no
            // security object on it.
            if (Umbraco.Web.UmbracoContext.Current == null)
            {
                return null;
            }

            if (Umbraco.Web.UmbracoContext.Current.Security == null)
            {
                return null;
            }

            return Umbraco.Web.UmbracoContext.Current.Security.CurrentUser;
        }

        /// <summary>
        /// Gets the current Umbraco user email.
        /// </summary>
        /// <returns>The user email.</returns>
        private string GetUserEmail()
        {
            // Falls back to the username when the email is null or empty, and to an empty string
            // when there is no user.
            var user = GetCurrentUser();

            if (user == null)
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(user.Email) == false)
            {
                return user.Email;
            }

            return user.Username;
        }

        /// <summary>
        /// Gets the current user's name.
        /// </summary>
        /// <returns>The user's name.</returns>
        private string GetUserName()
        {
            // Same fallback as GetUserEmail, but for the display name.
            var user = GetCurrentUser();

            if (user == null)
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(user.Name) == false)
            {
                return user.Name;
            }

            return user.Username;
        }

        /// <summary>
        /// Sends the child to cache.
        /// </summary>
        /// <param name="packagingTarget">The packaging target.</param>
        /// <param name="itemsCached">The items cached.</param>
        /// <param name="ids">The ids.</param>
        /// <param name="name">The name.</param>
        private void SendChildToCache(Umbraco.Courier.Core.ExecutionContext ctx, IPackagingTarget packagingTarget, Dictionary<Item, ItemProvider> itemsCached, IEnumerable<ItemIdentifier> ids, string name)
        {
            foreach (var id in ids)
            {
                // The dictionary is keyed by item objects, not identifiers, so each check scans
                // all stored items and compares their ItemId.
                if (!itemsCached.Any(x => x.Key.ItemId == id))
                {
                    var itemProvider = ItemProviderCollection.Instance.GetProvider(id.ProviderId, ctx);
                    ItemCacheManager.Instance.ClearItem(id, itemProvider);

                    // Packages through the target that SendToCache opened, so every item in one
                    // call comes from the same repository provider.
                    var package = packagingTarget.Package(id);

                    if (package != null)
                    {
                        itemsCached.Add(package, itemProvider);

                        foreach (var dep in package.Dependencies.Where(x => x.IsChild))
                        {
                            SendChildToCache(ctx, packagingTarget, itemsCached, new [] { dep.ItemId }, dep.Name);
                        }
                    }
                }
            }
        }
    }
}
