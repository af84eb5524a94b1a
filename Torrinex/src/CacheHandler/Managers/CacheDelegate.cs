/*
 * Bundles an entity Guid, an optional properties Guid, an item provider Type and two callbacks
 * that each take a Type, a sequence of ItemIdentifier values and a string. A constructor sets
 * every value once, and private setters keep them fixed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Umbraco.Courier.Core;
namespace Torrinex.CacheHandler.Managers
{
    internal class CacheDelegate
    {
        public CacheDelegate(Guid courierEntityId, Type courierItemProviderType, Action<Type, IEnumerable<ItemIdentifier>, string> clearCache, Action<Type, IEnumerable<ItemIdentifier>, string> sendToCache)
        {
            CourierEntityId = courierEntityId;
            // This constructor takes no properties id, so it stores Guid.Empty in that slot.
            CourierPropertiesId = Guid.Empty;
            CourierItemProviderType = courierItemProviderType;
            ClearCache = clearCache;
            SendToCache = sendToCache;
        }
        public CacheDelegate(Guid courierEntityId, Guid courierPropertiesId, Type courierItemProviderType, Action<Type, IEnumerable<ItemIdentifier>, string> clearCache, Action<Type, IEnumerable<ItemIdentifier>, string> sendToCache)
        {
            CourierEntityId = courierEntityId;
            CourierPropertiesId = courierPropertiesId;
            CourierItemProviderType = courierItemProviderType;
            ClearCache = clearCache;
            SendToCache = sendToCache;
        }

        public Guid CourierEntityId { get; private set; }

        public Guid CourierPropertiesId { get; private set; }

        public Type CourierItemProviderType { get; private set; }

        public Action<Type, IEnumerable<ItemIdentifier>, string> ClearCache { get; private set; }

        /// <summary>
        /// Has the same signature as ClearCache. Neither callback runs inside this class, so the
        /// code that reads these properties decides when each one is invoked.
        /// </summary>
        public Action<Type, IEnumerable<ItemIdentifier>, string> SendToCache { get; private set; }
    }
}
