using System;
using System.Collections;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Events;
using Umbraco.Core.IO;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Courier.Core;
using Umbraco.Web;

namespace Torrinex.CacheHandler.Managers
{
    internal partial class UmbracoEventManager : BaseEventManager
    {
        #region Events

        /// <summary>
        /// This event happens when something is "trashed". Stuff is rarely actually deleted so this event need to be captured as well.  Plus, we need to remove the guts 
        /// of the cache too. Smells nasty.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void TrashedEntityWithKey(object sender, EventArgs args)
        {
            // The args are read through dynamic because each service raises its own generic event
            // args type; a missing Entity member fails only at run time with a binder exception.
            dynamic dynamicArgs = args;
            var entity = dynamicArgs.Entity;
            Guid id = dynamicArgs.Entity.Key;
            string name = dynamicArgs.Entity.Name;
            Type type = dynamicArgs.Entity.GetType();
            string typeName = type.FullName;
            // The delegate is looked up by the runtime type's full name, so an entity type with no
            // registered delegate throws KeyNotFoundException and nothing is cleared.
            var cacheDelegate = _cacheDelegates[typeName];
            ItemIdentifier[] items;
            // When the type has no properties id, only the entity item is cleared; otherwise the
            // same key is cleared under both the entity id and the properties id, so both cached
            // parts go together.
            if (cacheDelegate.CourierPropertiesId == Guid.Empty)
                items = new[] { new ItemIdentifier(id.ToString(), cacheDelegate.CourierEntityId) };
            else
                items = new[] { new ItemIdentifier(id.ToString(), cacheDelegate.CourierEntityId), new ItemIdentifier(id.ToString(), cacheDelegate.CourierPropertiesId) };

            // The entity's own items are cleared before its children, and the children are cleared
            // even though a trashed item still exists, since trashing is the usual way things
            // leave the tree.
            cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, items, name);

            // Clear cache for "children" of this entity
            ClearCacheForChildren(entity);
        }

        /// <summary>
        /// This event happens when something is "copied". The copy is sent to the cache.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void CopiedEntityWithKey(object sender, EventArgs args)
        {
            dynamic dynamicArgs = args;
            // The copy, not the original, is cached: the original is unchanged by a copy and its
            // cached state stays valid.
            Guid id = dynamicArgs.Copy.Key;
            string name = dynamicArgs.Copy.Name;
            Type type = dynamicArgs.Copy.GetType();
            string typeName = type.FullName;
            var cacheDelegate = _cacheDelegates[typeName];
            ItemIdentifier[] items;
            if (cacheDelegate.CourierPropertiesId == Guid.Empty)
                items = new[] { new ItemIdentifier(id.ToString(), cacheDelegate.CourierEntityId) };
            else
                items = new[] { new ItemIdentifier(id.ToString(), cacheDelegate.CourierEntityId), new ItemIdentifier(id.ToString(), cacheDelegate.CourierPropertiesId) };

            // This sends the copied item to the cache
            cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, items, name);
        }

        /// <summary>
        /// This event handles saves and creates (mostly)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void SavedEntitiesWithAlias(object sender, EventArgs args)
        {
            // A null collection means the args carry no SavedEntities list, and the event is
            // ignored rather than failing.
            var collection = GetPropertyAsList(args, "SavedEntities");
            if (collection != null)
            {
                foreach (var o in collection)
                {
                    var type = o.GetType();
                    var typeName = type.FullName;

                    // For these types the Alias property is the item identifier and Name is only
                    // the display label passed to the handler.
                    var id = GetPropertyValueAsString(type, o, "Alias");
                    var name = GetPropertyValueAsString(type, o, "Name");

                    // Get the cache delegate for this entity
                    var cacheDelegate = _cacheDelegates[typeName];

                    // Execute cache delegate method
                    cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(id, cacheDelegate.CourierEntityId) }, name);
                }
            }
        }

        /// <summary>
        /// This event handles deletes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void DeletedEntitiesWithAlias(object sender, EventArgs args)
        {
            var collection = GetPropertyAsList(args, "DeletedEntities");
            if (collection != null)
            {
                foreach (var o in collection)
                {
                    var type = o.GetType();
                    var typeName = type.FullName;

                    // The identifier comes from the deleted entity itself, so it must be read
                    // here, while the object is still at hand.
                    var id = GetPropertyValueAsString(type, o, "Alias");
                    var name = GetPropertyValueAsString(type, o, "Name");

                    // Get the cache delegate for this entity
                    var cacheDelegate = _cacheDelegates[typeName];

                    // Execute cache delegate method
                    cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(id, cacheDelegate.CourierEntityId) }, name);
                }
            }
        }

        /// <summary>
        /// This event handles saves for entities that are identified by their virtual path
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void SavedEntitiesWithVirtualPath(object sender, EventArgs args)
        {
            dynamic dynamicArgs = args;
            // File-based entities have no key or alias; the virtual path serves as both identifier
            // and display name, and every saved entity must have a registered delegate or the loop
            // stops at that item.
            foreach (var o in (IEnumerable)dynamicArgs.SavedEntities)
            {
                dynamic entity = o;
                string id = entity.VirtualPath;
                Type type = entity.GetType();
                string typeName = type.FullName;
                var cacheDelegate = _cacheDelegates[typeName];
                cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(id, cacheDelegate.CourierEntityId) }, id);
            }
        }

        #endregion
    }
}
