/*
 * Four event handlers pass Umbraco media type and data type container saves and deletions on to a
 * cache. Each handler reads the saved or deleted entities from its event args dynamically. It then
 * looks up the cache delegate stored under a fixed type name in _cacheDelegates and builds one or
 * two item identifiers from each container's key. Save handlers send these identifiers to the
 * cache, and delete handlers clear them.
 */
using System;
using Umbraco.Courier.Core;

namespace Torrinex.CacheHandler.Managers
{
    internal partial class UmbracoEventManager : BaseEventManager
    {
        #region Media Types

        private void SavedMediaTypeContainer(object sender, EventArgs args)
        {
            // Because args is read as dynamic, a missing SavedEntities member fails only at
            // runtime, and an empty collection makes the handler do nothing.
            foreach (dynamic container in ((dynamic)args).SavedEntities)
            {
                // With dynamic binding, this cast throws at runtime if Key does not hold a Guid.
                var guid = (Guid)container.Key;
                string name = container.Name;

                const string typeName = "Umbraco.Core.Models.MediaTypeContainer";
                var cacheDelegate = _cacheDelegates[typeName];

                // An empty CourierPropertiesId means only the entity identifier is built.
                // Otherwise a second identifier with the same key string is added. For key k this
                // gives either [(k, EntityId)] or [(k, EntityId), (k, PropertiesId)].
                var items = cacheDelegate.CourierPropertiesId == Guid.Empty
                    ? new[] { new ItemIdentifier(guid.ToString(), cacheDelegate.CourierEntityId) }
                    : new[] { new ItemIdentifier(guid.ToString(), cacheDelegate.CourierEntityId), new ItemIdentifier(guid.ToString(), cacheDelegate.CourierPropertiesId) };

                cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, items, name);
            }
        }

        private void DeletedMediaTypeContainer(object sender, EventArgs args)
        {
            foreach (dynamic container in ((dynamic)args).DeletedEntities)
            {
                var guid = (Guid)container.Key;
                string name = container.Name;

                const string typeName = "Umbraco.Core.Models.MediaTypeContainer";
                var cacheDelegate = _cacheDelegates[typeName];

                var items = cacheDelegate.CourierPropertiesId == Guid.Empty
                    ? new[] { new ItemIdentifier(guid.ToString(), cacheDelegate.CourierEntityId) }
                    : new[] { new ItemIdentifier(guid.ToString(), cacheDelegate.CourierEntityId), new ItemIdentifier(guid.ToString(), cacheDelegate.CourierPropertiesId) };

                // The identifiers are built exactly as in the save handler, so deleting a
                // container clears the same entries its save sent.
                cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, items, name);
            }
        }

        #endregion

        #region Data Types

        /// <summary>
        /// Same flow as the media type handler, but looked up under the data type container name.
        /// </summary>
        private void SavedDataTypeContainer(object sender, EventArgs args)
        {
            foreach (dynamic container in ((dynamic)args).SavedEntities)
            {
                var guid = (Guid)container.Key;
                string name = container.Name;

                const string typeName = "Umbraco.Core.Models.DataTypeContainer";
                var cacheDelegate = _cacheDelegates[typeName];

                var items = cacheDelegate.CourierPropertiesId == Guid.Empty
                    ? new[] { new ItemIdentifier(guid.ToString(), cacheDelegate.CourierEntityId) }
                    : new[] { new ItemIdentifier(guid.ToString(), cacheDelegate.CourierEntityId), new ItemIdentifier(guid.ToString(), cacheDelegate.CourierPropertiesId) };

                cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, items, name);
            }
        }

        /// <summary>
        /// Mirrors DeletedMediaTypeContainer, using the data type container delegate.
        /// </summary>
        private void DeletedDataTypeContainer(object sender, EventArgs args)
        {
            foreach (dynamic container in ((dynamic)args).DeletedEntities)
            {
                var guid = (Guid)container.Key;
                string name = container.Name;

                const string typeName = "Umbraco.Core.Models.DataTypeContainer";
                var cacheDelegate = _cacheDelegates[typeName];

                var items = cacheDelegate.CourierPropertiesId == Guid.Empty
                    ? new[] { new ItemIdentifier(guid.ToString(), cacheDelegate.CourierEntityId) }
                    : new[] { new ItemIdentifier(guid.ToString(), cacheDelegate.CourierEntityId), new ItemIdentifier(guid.ToString(), cacheDelegate.CourierPropertiesId) };

                cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, items, name);
            }
        }

        #endregion
    }
}
