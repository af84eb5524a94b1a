/*
 * Handles Umbraco save and delete events by turning each affected entity into Courier item
 * identifiers and passing them to a cache delegate. Every handler reads its event args
 * dynamically, walks SavedEntities or DeletedEntities, and picks a CacheDelegate from the shared
 * _cacheDelegates lookup by a full type name. Saves go to SendToCache and deletes go to
 * ClearCache, each with that delegate's own provider type and entity id. Depending on the handler,
 * an entity is identified by its virtual path, its integer id or its Guid key.
 */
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

        private void DeletedEntitiesWithVirtualPath(object sender, EventArgs args)
        {
            // The args are bound at runtime, so args without DeletedEntities, or an entity without
            // VirtualPath, fail with a runtime binder exception rather than at compile time.
            foreach (dynamic deletedEntity in ((dynamic)args).DeletedEntities)
            {
                string virtualPath = deletedEntity.VirtualPath;

                // The runtime type's full name, not a declared type, selects the delegate, so each
                // concrete entity type needs its own entry in _cacheDelegates.
                Type entityType = deletedEntity.GetType();
                string typeName = entityType.FullName;
                CacheDelegate cacheDelegate = _cacheDelegates[typeName];
                // The virtual path serves as both the item id and the friendly name for the item.
                cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(virtualPath, cacheDelegate.CourierEntityId) }, virtualPath);
            }
        }
        private void SavedEntitiesWithId(object sender, EventArgs args)
        {
            foreach (dynamic savedEntity in ((dynamic)args).SavedEntities)
            {
                int id = savedEntity.Id;
                // For an entity with Id 42 this gives "Relation #42", whatever the entity's actual
                // type.
                string friendlyName = "Relation #" + id;

                // Dynamically find what type the CacheDelegates key should be
                Type entityType = savedEntity.GetType();
                string typeName = entityType.FullName;
                CacheDelegate cacheDelegate = _cacheDelegates[typeName];
                // Invariant culture keeps the id text independent of the server's culture
                // settings, so 42 becomes "42".
                cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(id.ToString(CultureInfo.InvariantCulture), cacheDelegate.CourierEntityId) }, friendlyName);
            }
        }
        private void DeletedEntitiesWithId(object sender, EventArgs args)
        {
            foreach (dynamic deletedEntity in ((dynamic)args).DeletedEntities)
            {
                int id = deletedEntity.Id;
                string friendlyName = "Relation #" + id;

                // Dynamically find what type the CacheDelegates key should be
                Type entityType = deletedEntity.GetType();
                string typeName = entityType.FullName;
                CacheDelegate cacheDelegate = _cacheDelegates[typeName];
                cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(id.ToString(CultureInfo.InvariantCulture), cacheDelegate.CourierEntityId) }, friendlyName);
            }
        }
        private void SavedContentTypeContainer(object sender, EventArgs args)
        {
            foreach (dynamic savedEntity in ((dynamic)args).SavedEntities)
            {
                Guid key = savedEntity.Key;
                string friendlyName = savedEntity.Name;

                // The delegate is found by this fixed name instead of the runtime type, so every
                // object in SavedEntities is routed to the container delegate.
                const string typeName = "Umbraco.Core.Models.ContentTypeContainer";

                CacheDelegate cacheDelegate = _cacheDelegates[typeName];
                // When the delegate's properties id is Guid.Empty, one identifier is sent.
                // Otherwise the same key string is sent twice, once under the entity id and once
                // under the properties id.
                var itemIdentifiers = cacheDelegate.CourierPropertiesId == Guid.Empty ? new[] { new ItemIdentifier(key.ToString(), cacheDelegate.CourierEntityId) } : new[] { new ItemIdentifier(key.ToString(), cacheDelegate.CourierEntityId), new ItemIdentifier(key.ToString(), cacheDelegate.CourierPropertiesId) };
                cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, itemIdentifiers, friendlyName);
            }
        }
        private void DeletedContentTypeContainer(object sender, EventArgs args)
        {
            foreach (dynamic deletedEntity in ((dynamic)args).DeletedEntities)
            {
                Guid key = deletedEntity.Key;
                string friendlyName = deletedEntity.Name;

                const string typeName = "Umbraco.Core.Models.ContentTypeContainer";

                CacheDelegate cacheDelegate = _cacheDelegates[typeName];
                // This mirrors the save handler, so a delete builds the same one or two
                // identifiers that a save of the same container would send.
                var itemIdentifiers = cacheDelegate.CourierPropertiesId == Guid.Empty ? new[] { new ItemIdentifier(key.ToString(), cacheDelegate.CourierEntityId) } : new[] { new ItemIdentifier(key.ToString(), cacheDelegate.CourierEntityId), new ItemIdentifier(key.ToString(), cacheDelegate.CourierPropertiesId) };
                cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, itemIdentifiers, friendlyName);
            }
        }
        #endregion
    }
}
