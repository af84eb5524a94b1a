// Stand-in for the deployment engine: repositories. The local one is the site itself; a remote
// one (another site of the project, a server not rebuilt here) is a folder of .courier files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Courier.Core.Cache;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.Core.Interfaces;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Courier.Core.Serialization;
using Umbraco.Courier.ItemProviders;

namespace Umbraco.Courier.Core
{
    public class Repository : IDisposable
    {
        public Repository(RepositoryProvider provider)
        {
            Provider = provider;
        }

        public RepositoryProvider Provider { get; private set; }

        public void Dispose()
        {
        }
    }

    public abstract class RepositoryProvider : IPackagingTarget2
    {
        private static readonly HashSet<string> OpenSessions = new HashSet<string>();

        public string SessionKey { get; set; }

        public abstract Item Package(ItemIdentifier itemId);

        public Item[] Package(params ItemIdentifier[] itemIds)
        {
            return itemIds.Select(Package).Where(i => i != null).ToArray();
        }

        public abstract SystemItem[] GetRootItems(Guid providerId);

        public abstract SystemItem[] GetDescendants(ItemIdentifier itemId);

        /// <summary>
        /// Writes an item into the repository.
        /// </summary>
        public abstract void Extract(Item item);

        public abstract byte[] GetResourceContents(ItemIdentifier itemId, Type itemType, Resource resource, string revision);

        public abstract void TransferResource(ResourceTransfer transfer);

        /// <summary>
        /// A revision: a folder of .courier files, an absolute path or a name under the revisions path.
        /// </summary>
        public Revision GetRevision(string revisionAlias)
        {
            return new Revision(Path.IsPathRooted(revisionAlias) ? revisionAlias : Context.Current.MapPath(Settings.revisionsPath + "/" + revisionAlias));
        }

        /// <summary>
        /// Sessions mark a deployment in progress on this repository, until closed or committed.
        /// </summary>
        protected abstract string SessionScope { get; }

        public void OpenSession(string key)
        {
            lock (OpenSessions)
                OpenSessions.Add(SessionScope + "|" + key);
        }

        public void CloseSession(string key)
        {
            lock (OpenSessions)
                OpenSessions.Remove(SessionScope + "|" + key);
        }

        public void Commit(string key)
        {
            CloseSession(key);
        }

        public bool HasOpenSession()
        {
            lock (OpenSessions)
                return OpenSessions.Any(s => s.StartsWith(SessionScope + "|"));
        }
    }

    /// <summary>
    /// The site: items come from its item providers and go back through them.
    /// </summary>
    public class LocalRepositoryProvider : RepositoryProvider
    {
        protected override string SessionScope
        {
            get { return "local"; }
        }

        public override Item Package(ItemIdentifier itemId)
        {
            var provider = ItemProviderCollection.Instance.GetProvider(itemId.ProviderId, null);
            var item = provider == null ? null : provider.Package(itemId);
            if (item != null)
                ItemCacheManager.Instance.StoreItem(item, provider);
            return item;
        }

        public override SystemItem[] GetRootItems(Guid providerId)
        {
            return ItemProviderCollection.Instance.GetProvider(providerId, null).AvailableSystemItems().ToArray();
        }

        public override SystemItem[] GetDescendants(ItemIdentifier itemId)
        {
            var provider = ItemProviderCollection.Instance.GetProvider(itemId.ProviderId, null);
            var children = provider.AvailableSystemItems(itemId).ToArray();
            return children.Concat(children.Where(c => c.HasChildren).SelectMany(c => GetDescendants(c.ItemId))).ToArray();
        }

        public override void Extract(Item item)
        {
            ItemProviderCollection.Instance.GetProvider(item.ItemId.ProviderId, null).Extract(item);
        }

        public override byte[] GetResourceContents(ItemIdentifier itemId, Type itemType, Resource resource, string revision)
        {
            var path = Context.Current.MapPath(resource.PackageFromPath);
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
        }

        public override void TransferResource(ResourceTransfer transfer)
        {
            var path = Context.Current.MapPath(transfer.Resource.ExtractToPath);
            if (System.IO.File.Exists(path) && !transfer.OverWrite)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, transfer.Resource.ResourceContents);
        }
    }
}

namespace Umbraco.Courier.RepositoryProviders
{
    using Umbraco.Courier.Core;

    /// <summary>
    /// Stands in for another site of the project reached over the network (not rebuilt): its items
    /// are .courier files in a folder of its own under Settings.RemotesFolder, one folder per URL,
    /// laid out by provider directory, with its resources under "resources". No network calls.
    /// </summary>
    public class CourierWebserviceRepositoryProvider : RepositoryProvider
    {
        /// <summary>
        /// The execution context and user id are ignored here, and the URL only picks the folder
        /// name, whereas the real provider sends its calls to the Courier site at that URL.
        /// </summary>
        public CourierWebserviceRepositoryProvider(ExecutionContext context, int user, string url)
        {
            Url = url;
            Folder = Path.Combine(Settings.RemotesFolder, IO.SanitizeFileName(url ?? string.Empty));
        }

        public string Url { get; private set; }

        public string Folder { get; private set; }

        protected override string SessionScope
        {
            get { return Folder; }
        }

        public override Item Package(ItemIdentifier itemId)
        {
            var path = FilePath(itemId);
            return System.IO.File.Exists(path) ? Serializer.Deserialize(System.IO.File.ReadAllBytes(path)) : null;
        }

        /// <summary>
        /// The provider's items that have no parent among its items.
        /// </summary>
        public override SystemItem[] GetRootItems(Guid providerId)
        {
            var items = Items(providerId).ToList();
            return items.Where(i => ParentOf(i) == Guid.Empty || items.All(p => UniqueIdOf(p) != ParentOf(i)))
                .Select(i => ToSystemItem(i, items)).ToArray();
        }

        public override SystemItem[] GetDescendants(ItemIdentifier itemId)
        {
            var items = Items(itemId.ProviderId).ToList();
            var result = new List<SystemItem>();
            var parents = new Queue<Guid>();
            Guid start;
            if (Guid.TryParse(itemId.Id, out start))
                parents.Enqueue(start);
            while (parents.Count > 0)
            {
                var parent = parents.Dequeue();
                foreach (var child in items.Where(i => ParentOf(i) == parent && parent != Guid.Empty))
                {
                    result.Add(ToSystemItem(child, items));
                    parents.Enqueue(UniqueIdOf(child));
                }
            }
            return result.ToArray();
        }

        public override void Extract(Item item)
        {
            var path = FilePath(item.ItemId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, Serializer.Serialize(item, item.GetType()));
        }

        public override byte[] GetResourceContents(ItemIdentifier itemId, Type itemType, Resource resource, string revision)
        {
            var path = ResourcePath(resource.PackageFromPath);
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
        }

        public override void TransferResource(ResourceTransfer transfer)
        {
            var path = ResourcePath(transfer.Resource.ExtractToPath);
            if (System.IO.File.Exists(path) && !transfer.OverWrite)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, transfer.Resource.ResourceContents);
        }

        private string FilePath(ItemIdentifier itemId)
        {
            var provider = ItemProviderCollection.Instance.GetProvider(itemId.ProviderId, null);
            return Path.Combine(Folder, provider.ExtractionDirectory, IO.SanitizeFileName(itemId.Id) + "." + Settings.fileExt);
        }

        private string ResourcePath(string virtualPath)
        {
            return Path.Combine(Folder, "resources", virtualPath.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
        }

        private IEnumerable<Item> Items(Guid providerId)
        {
            var directory = Path.Combine(Folder, ItemProviderCollection.Instance.GetProvider(providerId, null).ExtractionDirectory);
            if (!Directory.Exists(directory))
                return new Item[0];
            return Directory.GetFiles(directory, "*." + Settings.fileExt).Select(f => Serializer.Deserialize(System.IO.File.ReadAllBytes(f)));
        }

        private static Guid ParentOf(Item item)
        {
            var content = item as ContentItem;
            return content == null ? Guid.Empty : content.ParentUniqueId;
        }

        private static Guid UniqueIdOf(Item item)
        {
            Guid id;
            return Guid.TryParse(item.ItemId.Id, out id) ? id : Guid.Empty;
        }

        private static SystemItem ToSystemItem(Item item, List<Item> all)
        {
            var id = UniqueIdOf(item);
            return new SystemItem { ItemId = item.ItemId, Name = item.Name, HasChildren = id != Guid.Empty && all.Any(i => ParentOf(i) == id) };
        }
    }
}

namespace Umbraco.Courier.Core.ProviderModel
{
    public class RepositoryProviderCollection
    {
        private static readonly RepositoryProviderCollection Singleton = new RepositoryProviderCollection();

        public static RepositoryProviderCollection Instance
        {
            get { return Singleton; }
        }

        /// <summary>
        /// The site itself.
        /// </summary>
        public RepositoryProvider Default
        {
            get { return new LocalRepositoryProvider(); }
        }

        public RepositoryProvider GetDefault(ExecutionContext context)
        {
            return Default;
        }
    }
}

namespace Umbraco.Courier.Core.Cache
{
    /// <summary>
    /// The last packaged copy of each item, in memory.
    /// </summary>
    public class ItemCacheManager
    {
        private static readonly ItemCacheManager Singleton = new ItemCacheManager();
        private readonly Dictionary<ItemIdentifier, Item> _items = new Dictionary<ItemIdentifier, Item>();

        public static ItemCacheManager Instance
        {
            get { return Singleton; }
        }

        public Item GetItem(ItemIdentifier itemId, ItemProvider provider)
        {
            lock (_items)
            {
                Item item;
                return _items.TryGetValue(itemId, out item) ? item : null;
            }
        }

        public void StoreItem(Item item, ItemProvider provider)
        {
            lock (_items)
                _items[item.ItemId] = item;
        }

        public void ClearItem(ItemIdentifier itemId, ItemProvider provider)
        {
            lock (_items)
                _items.Remove(itemId);
        }
    }
}
