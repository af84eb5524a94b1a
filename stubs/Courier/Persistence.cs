// Stand-in for the deployment engine: the persistence provider model that a persistence
// assembly in the site's bin (found by type) plugs into, and the execution context.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Umbraco.Courier.Core.Helpers;
using Umbraco.Courier.Persistence.ProviderModel;

namespace Umbraco.Courier.Core
{
    /// <summary>
    /// Names the item type and persistence provider that an ItemCrud class serves.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ItemCrudAttribute : Attribute
    {
        public ItemCrudAttribute(Type itemType, Type persistenceProvider)
        {
            ItemType = itemType;
            ItemPersistenceProvider = persistenceProvider;
        }

        public Type ItemType { get; private set; }
        public Type ItemPersistenceProvider { get; private set; }
    }

    /// <summary>
    /// Reads and writes one item type in the database; an operation that a subclass does not
    /// override is not supported by it, and the item provider then uses the host's services.
    /// </summary>
    public abstract class ItemCrud
    {
        public virtual T PersistItem<T>(T item) where T : Item
        {
            throw new NotSupportedException(GetType().Name + " does not persist items");
        }

        public virtual List<SystemItem> AvailableItems<T>(ItemIdentifier itemId) where T : Item
        {
            throw new NotSupportedException(GetType().Name + " does not list items");
        }

        public virtual T RetrieveItem<T>(ItemIdentifier itemId) where T : Item
        {
            throw new NotSupportedException(GetType().Name + " does not retrieve items");
        }

        /// <summary>
        /// Whether this class overrides the named operation.
        /// </summary>
        public bool Implements(string operation)
        {
            return GetType().GetMethod(operation).DeclaringType != typeof(ItemCrud);
        }
    }

    public abstract class ItemCrudProvider
    {
        private readonly Dictionary<Type, ItemCrud> _cruds = new Dictionary<Type, ItemCrud>();

        public string Name { get; set; }
        public Guid Id { get; set; }
        public string Description { get; set; }
        public bool RequiresHttpContext { get; set; }
        public bool SessionOpened { get; set; }
        public bool Initialized { get; set; }
        public bool NeedsCommit { get; set; }

        /// <summary>
        /// A connection string of the provider's own; null means the site's umbracoDbDSN.
        /// </summary>
        public ConnectionStringSettings ConnectionString { get; set; }

        public virtual void onAppStart()
        {
        }

        public virtual void Initialize(string key)
        {
        }

        public abstract void OpenSession(string key);
        public abstract void CloseSession(string key);
        public abstract void BeginTransaction(string key);
        public abstract void CommitTransaction(string key);
        public abstract void Rollback(string key);
        public abstract int GetNodeId(Guid uniqueId);
        public abstract int GetNodeId(Guid uniqueId, Guid nodeObjectType);
        public abstract Guid GetUniqueId(int nodeId);
        public abstract Guid GetUniqueId(int nodeId, Guid nodeObjectType);
        public abstract Tuple<Guid, Guid> GetUniqueIdWithType(int nodeId);
        public abstract IList<T> Query<T>(string query, Dictionary<string, object> parameters);
        public abstract void Log(string type, string comment);

        /// <summary>
        /// The ItemCrud class marked for this item type and this provider; null when there is none.
        /// </summary>
        public ItemCrud GetCrudForType(Type itemType)
        {
            lock (_cruds)
            {
                ItemCrud crud;
                if (!_cruds.TryGetValue(itemType, out crud))
                {
                    var crudType = TypeFinder.FindClassesOfType<ItemCrud>(true, true).FirstOrDefault(t =>
                        t.GetCustomAttributes(typeof(ItemCrudAttribute), false).Cast<ItemCrudAttribute>()
                            .Any(a => a.ItemType == itemType && a.ItemPersistenceProvider == GetType()));
                    crud = crudType == null ? null : (ItemCrud)Activator.CreateInstance(crudType);
                    _cruds[itemType] = crud;
                }
                return crud;
            }
        }
    }

    /// <summary>
    /// One deployment's context: its id (the session key) and the database persistence.
    /// </summary>
    public class ExecutionContext : IDisposable
    {
        public ExecutionContext()
        {
            UniqueId = Guid.NewGuid().ToString();
        }

        public string UniqueId { get; private set; }

        public ItemCrudProvider DatabasePersistence
        {
            get { return ItemPersistenceProviderCollection.Instance.Default; }
        }

        public ItemIdentifier CreateId(string id, Guid providerId)
        {
            return new ItemIdentifier(id, providerId);
        }

        public void Dispose()
        {
        }
    }
}

namespace Umbraco.Courier.Persistence.ProviderModel
{
    /// <summary>
    /// One instance of each persistence provider class in the site's assemblies.
    /// </summary>
    public class ItemPersistenceProviderCollection
    {
        private static readonly Lazy<ItemPersistenceProviderCollection> Singleton = new Lazy<ItemPersistenceProviderCollection>(() => new ItemPersistenceProviderCollection());
        private readonly List<Umbraco.Courier.Core.ItemCrudProvider> _providers;

        private ItemPersistenceProviderCollection()
        {
            _providers = TypeFinder.FindClassesOfType<Umbraco.Courier.Core.ItemCrudProvider>(true, true)
                .Select(t => (Umbraco.Courier.Core.ItemCrudProvider)Activator.CreateInstance(t))
                .ToList();
        }

        public static ItemPersistenceProviderCollection Instance
        {
            get { return Singleton.Value; }
        }

        public Umbraco.Courier.Core.ItemCrudProvider Default
        {
            get { return _providers.FirstOrDefault(); }
        }

        public Umbraco.Courier.Core.ItemCrudProvider GetProvider(Guid id)
        {
            return _providers.FirstOrDefault(p => p.Id == id);
        }
    }
}
