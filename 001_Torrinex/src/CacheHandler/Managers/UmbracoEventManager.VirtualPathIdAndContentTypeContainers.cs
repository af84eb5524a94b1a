using System;
using System.Globalization;

using Umbraco.Courier.Core;
using Umbraco.Core.Sync;
using Umbraco.Web;

namespace Torrinex.CacheHandler.Managers
{
    internal partial class UmbracoEventManager : BaseEventManager
    {
        #region [ UmbracoEventManager ]

        /// <summary>
        /// Handles delete events whose entities are identified by a virtual path. The path is both
        /// the Courier item id and the friendly name passed to the cache.
        /// </summary>
        private void DeletedEntitiesWithVirtualPath(object sender, EventArgs args)
        {
            // The event args are read dynamically, so any args type exposing DeletedEntities
            // works. A missing member fails only at run time.
            foreach (dynamic deletedEntity in ((dynamic)args).DeletedEntities)
            {
                string transactionalIdentifier = deletedEntity.VirtualPath;

                Type entityType = deletedEntity.GetType();
                string typeName = entityType.FullName;
                // Lookup is by the runtime type's full name. An entity type with no registered
                // delegate throws KeyNotFoundException and stops the remaining entities in the
                // batch.
                CacheDelegate @delegate = _cacheDelegates[typeName];
                @delegate.ClearCache(@delegate.CourierItemProviderType, new[] { new ItemIdentifier(transactionalIdentifier, @delegate.CourierEntityId) }, transactionalIdentifier);
            }
        }
        private void SavedEntitiesWithId(object sender, EventArgs args)
        {
            foreach (dynamic savedEntity in ((dynamic)args).SavedEntities)
            {
                int transactionalIdentifier = savedEntity.Id;
                // Every entity handled here is labelled "Relation #id", whatever its actual type.
                string friendlyName = "Relation #" + transactionalIdentifier;

                // Dynamically find what type the CacheDelegates key should be
                Type entityType = savedEntity.GetType();
                string typeName = entityType.FullName;
                CacheDelegate @delegate = _cacheDelegates[typeName];
                // The id is formatted with the invariant culture so the cache key stays the same
                // across server cultures. Id 42 always becomes "42".
                @delegate.SendToCache(@delegate.CourierItemProviderType, new[] { new ItemIdentifier(transactionalIdentifier.ToString(CultureInfo.InvariantCulture), @delegate.CourierEntityId) }, friendlyName);
            }
        }
        private void DeletedEntitiesWithId(object sender, EventArgs args)
        {
            foreach (dynamic deletedEntity in ((dynamic)args).DeletedEntities)
            {
                int transactionalIdentifier = deletedEntity.Id;
                string friendlyName = "Relation #" + transactionalIdentifier;

                // Dynamically find what type the CacheDelegates key should be
                Type entityType = deletedEntity.GetType();
                string typeName = entityType.FullName;
                CacheDelegate @delegate = _cacheDelegates[typeName];
                @delegate.ClearCache(@delegate.CourierItemProviderType, new[] { new ItemIdentifier(transactionalIdentifier.ToString(CultureInfo.InvariantCulture), @delegate.CourierEntityId) }, friendlyName);
            }
        }
        private void SavedContentTypeContainer(object sender, EventArgs args)
        {
            foreach (dynamic savedEntity in ((dynamic)args).SavedEntities)
            {
                Guid transactionalIdentifier = savedEntity.Key;
                string friendlyName = savedEntity.Name;

                // Container entities are looked up under this fixed key rather than their runtime
                // type name.
                const string typeName = "Umbraco.Core.Models.ContentTypeContainer";

                CacheDelegate @delegate = _cacheDelegates[typeName];
                // A non-empty CourierPropertiesId adds a second identifier with the same Guid.
                // This lets the properties item be cached alongside the entity item.
                var itemIdentifiers = @delegate.CourierPropertiesId == Guid.Empty ? new[] { new ItemIdentifier(transactionalIdentifier.ToString(), @delegate.CourierEntityId) } : new[] { new ItemIdentifier(transactionalIdentifier.ToString(), @delegate.CourierEntityId), new ItemIdentifier(transactionalIdentifier.ToString(), @delegate.CourierPropertiesId) };
                @delegate.SendToCache(@delegate.CourierItemProviderType, itemIdentifiers, friendlyName);
            }
        }
        private void DeletedContentTypeContainer(object sender, EventArgs args)
        {
            foreach (dynamic deletedEntity in ((dynamic)args).DeletedEntities)
            {
                Guid transactionalIdentifier = deletedEntity.Key;
                string friendlyName = deletedEntity.Name;

                const string typeName = "Umbraco.Core.Models.ContentTypeContainer";

                CacheDelegate @delegate = _cacheDelegates[typeName];
                // This must mirror the save handler's identifiers, so that delete clears every
                // item that save created.
                var itemIdentifiers = @delegate.CourierPropertiesId == Guid.Empty ? new[] { new ItemIdentifier(transactionalIdentifier.ToString(), @delegate.CourierEntityId) } : new[] { new ItemIdentifier(transactionalIdentifier.ToString(), @delegate.CourierEntityId), new ItemIdentifier(transactionalIdentifier.ToString(), @delegate.CourierPropertiesId) };
                @delegate.ClearCache(@delegate.CourierItemProviderType, itemIdentifiers, friendlyName);
            }
        }
        #endregion
    }
}
