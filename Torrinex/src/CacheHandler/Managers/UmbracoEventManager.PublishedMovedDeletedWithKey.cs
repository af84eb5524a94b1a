/*
 * Pushes Umbraco entity changes to a Courier-based cache: publish and move events resend each
 * affected item, delete events clear it. Each handler reads its event args dynamically, takes
 * every entity's Guid key and name, and picks a cache delegate from _cacheDelegates by the
 * entity's runtime type name. That delegate supplies the provider type and the one or two Courier
 * ids used to build the item identifiers.
 */
using System;
using Umbraco.Courier.Core;

namespace Torrinex.CacheHandler.Managers
{
    partial class UmbracoEventManager: BaseEventManager
    {
        private void PublishedEntitiesWithKey(object sender, EventArgs args)
        {
            // The args are read through dynamic, so PublishedEntities is resolved at runtime and
            // an args type without it throws RuntimeBinderException.
            dynamic e = args;
            foreach (dynamic entity in e.PublishedEntities)
            {
                var itemKey = (Guid)entity.Key;
                string itemName = entity.Name;
                // The lookup uses the runtime type's full name, so a subclass or proxy of a mapped
                // type needs its own entry.
                Type type = entity.GetType();
                var typeName = type.FullName;
                var cacheDelegate = _cacheDelegates[typeName];
                // When CourierPropertiesId equals Guid.Empty only the entity identifier is built;
                // otherwise a second identifier with the same key under the properties id is
                // added, giving two items for one entity.
                var itemIdentifiers = (cacheDelegate.CourierPropertiesId == Guid.Empty) ?
                    new[] { new ItemIdentifier(itemKey.ToString(), cacheDelegate.CourierEntityId) } :
                    new[] { new ItemIdentifier(itemKey.ToString(), cacheDelegate.CourierEntityId), new ItemIdentifier(itemKey.ToString(), cacheDelegate.CourierPropertiesId) };
                cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, itemIdentifiers, itemName);             
            }
        }

        private void MovedEntitiesWithKey(object sender, EventArgs args)
        {
            dynamic e = args;
            foreach (dynamic info in e.MoveInfoCollection)
            {
                // Move events wrap each entity in a move-info object, so the entity is taken from
                // its Entity member.
                dynamic entity = info.Entity;
                var itemKey = (Guid)entity.Key;
                string itemName = entity.Name;
                Type type = entity.GetType();
                var typeName = type.FullName;
                var cacheDelegate = _cacheDelegates[typeName];
                var itemIdentifiers = (cacheDelegate.CourierPropertiesId == Guid.Empty) ? 
                    new[] { new ItemIdentifier(itemKey.ToString(), cacheDelegate.CourierEntityId) } : 
                    new[] { new ItemIdentifier(itemKey.ToString(), cacheDelegate.CourierEntityId), new ItemIdentifier(itemKey.ToString(), cacheDelegate.CourierPropertiesId) };                
                cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, itemIdentifiers, itemName);                
            }
        }

        private void DeletedEntitiesWithKey(object sender, EventArgs args)
        {
            dynamic e = args;
            foreach (dynamic entity in e.DeletedEntities)
            {
                var itemKey = (Guid) entity.Key;
                string itemName = entity.Name;
                Type type = entity.GetType();
                var typeName = type.FullName;
                var cacheDelegate = _cacheDelegates[typeName];                
                var itemIdentifiers = (cacheDelegate.CourierPropertiesId == Guid.Empty) ?
                    new[] { new ItemIdentifier(itemKey.ToString(), cacheDelegate.CourierEntityId) } : 
                    new[] { new ItemIdentifier(itemKey.ToString(), cacheDelegate.CourierEntityId), new ItemIdentifier(itemKey.ToString(), cacheDelegate.CourierPropertiesId)};

                // Builds the same identifiers as the publish and move handlers, so the clear
                // targets the items those handlers sent.
                cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, itemIdentifiers, itemName);
            }
        }               
    }
}
