/*
 * Event handlers that turn Umbraco save, delete and create notifications into cache send or clear
 * calls. Each handler takes the runtime type full name of the affected entity, uses it to pick a
 * CacheDelegate from _cacheDelegates, builds an ItemIdentifier from a key and the delegate's
 * CourierEntityId, and passes it with the delegate's CourierItemProviderType. The key depends on
 * the group: a fixed config file name for public access, the virtual path for partial views, or
 * the sender's Alias or UniqueId. Partial view handlers read their data by reflection through
 * GetPropertyAsList, GetPropertyValueAsString and GetFilePathFromPartialViewEntity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Umbraco.Core;
using Umbraco.Courier.Core;
using Umbraco.Web;

namespace Torrinex.CacheHandler.Managers
{
    internal partial class UmbracoEventManager : BaseEventManager
    {
        #region Saving and Deleting Events Implementations (strongly typed event sources)

        #region PublicAccess Event Implementations

        private void SavedPublicAccessItems(object sender, EventArgs args)
        {
            // The whole file is sent as one item, so the saved entries are never sent one by one.
            const String SECTION_FILE_NAME = "access.config";

            dynamic eventArgs = args;
            Type type = null;
            String typeName = null;

            // Only the first entity is inspected, and only for its type; an empty collection
            // leaves type null and nothing is sent.
            foreach (dynamic savedEntity in (IEnumerable)eventArgs.SavedEntities)
            {
                type = ((Object)savedEntity).GetType();
                typeName = type.FullName;
                break;
            }

            if (type != null)
            {
                // One send happens per event, however many entities were saved, and the delegate
                // is chosen by the first entity's type.
                CacheDelegate cacheDelegate = _cacheDelegates[typeName];
                cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(SECTION_FILE_NAME, cacheDelegate.CourierEntityId) }, SECTION_FILE_NAME);
            }
        }

        /// <summary>
        /// Deletion calls SendToCache with the same access.config identifier, not ClearCache.
        /// </summary>
        private void DeletedPublicAccessItems(object sender, EventArgs args)
        {
            const String SECTION_FILE_NAME = "access.config";

            dynamic eventArgs = args;
            Type type = null;
            String typeName = null;

            // As in the save handler, the loop breaks after the first deleted entity.
            foreach (dynamic deletedEntity in (IEnumerable)eventArgs.DeletedEntities)
            {
                type = ((Object)deletedEntity).GetType();
                typeName = type.FullName;
                break;
            }

            if (type != null)
            {
                CacheDelegate cacheDelegate = _cacheDelegates[typeName];
                cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(SECTION_FILE_NAME, cacheDelegate.CourierEntityId) }, SECTION_FILE_NAME);
            }
        }

        #endregion

        #region PartialView Event Implementations

        private void SavedEntitiesWithBasePath(object sender, EventArgs args)
        {
            // A null list makes the whole handler a no-op.
            IList savedEntities = GetPropertyAsList(args, "SavedEntities");
            if (savedEntities != null)
            {
                foreach (Object savedEntity in savedEntities)
                {
                    Type type = savedEntity.GetType();
                    String typeName = type.FullName;
                    String savedEntityName = GetPropertyValueAsString(type, savedEntity, "Name");
                    // The virtual path from this helper becomes the cache key, while the Name
                    // property is only passed as the display name.
                    PartialViewInfo partialViewInfo = GetFilePathFromPartialViewEntity(savedEntity, type);

                    CacheDelegate cacheDelegate = _cacheDelegates[typeName];

                    cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(partialViewInfo.VirtualPath, cacheDelegate.CourierEntityId) }, savedEntityName);

                    // A partial view that has a macro also sends that macro, keyed by an alias
                    // derived from the file name.
                    if (partialViewInfo.HasMacro)
                    {
                        // For a path ending in "MyView.cshtml", GetFileNameWithoutExtension yields
                        // "MyView", which Umbraco's string helpers then split at capitals,
                        // capitalise and turn into a safe alias.
                        String macroAlias = Path.GetFileNameWithoutExtension(partialViewInfo.VirtualPath).SplitPascalCasing().ToFirstUpperInvariant().ToSafeAlias(false);

                        // The macro delegate is looked up by this fixed type name, not by the
                        // runtime type of any entity.
                        String macroTypeName = "Umbraco.Core.Models.Macro";
                        CacheDelegate macroCacheDelegate = _cacheDelegates[macroTypeName];
                        macroCacheDelegate.SendToCache(macroCacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(macroAlias, macroCacheDelegate.CourierEntityId) }, macroAlias);
                    }
                }
            }
        }

        private void DeletedEntitiesWithBasePath(object sender, EventArgs args)
        {
            IList deletedEntities = GetPropertyAsList(args, "DeletedEntities");
            if (deletedEntities != null)
            {
                foreach (Object deletedEntity in deletedEntities)
                {
                    Type type = deletedEntity.GetType();
                    String typeName = type.FullName;
                    String deletedEntityName = GetPropertyValueAsString(type, deletedEntity, "Name");
                    PartialViewInfo partialViewInfo = GetFilePathFromPartialViewEntity(deletedEntity, type);

                    CacheDelegate cacheDelegate = _cacheDelegates[typeName];

                    // Deletion clears only the partial view item; unlike saving and creating, no
                    // macro is touched.
                    cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(partialViewInfo.VirtualPath, cacheDelegate.CourierEntityId) }, deletedEntityName);
                }
            }
        }

        /// <summary>
        /// The created entity comes from a single Entity property on the args, read by reflection,
        /// so each event handles exactly one item.
        /// </summary>
        private void CreatedEntityWithBasePath(object sender, EventArgs args)
        {
            Type argsType = args.GetType();
            PropertyInfo entityProperty = argsType.GetProperty("Entity");
            Object entity = entityProperty.GetValue(args);

            Type type = entity.GetType();
            String typeName = type.FullName;
            String entityName = GetPropertyValueAsString(type, entity, "Name");
            PartialViewInfo partialViewInfo = GetFilePathFromPartialViewEntity(entity, type);

            CacheDelegate cacheDelegate = _cacheDelegates[typeName];

            cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(partialViewInfo.VirtualPath, cacheDelegate.CourierEntityId) }, entityName);
            // Uses the same macro alias derivation as the save handler, so both produce the same
            // key for a given file.
            if (partialViewInfo.HasMacro)
            {
                String macroAlias = Path.GetFileNameWithoutExtension(partialViewInfo.VirtualPath).SplitPascalCasing().ToFirstUpperInvariant().ToSafeAlias(false);

                String macroTypeName = "Umbraco.Core.Models.Macro";
                CacheDelegate macroCacheDelegate = _cacheDelegates[macroTypeName];
                macroCacheDelegate.SendToCache(macroCacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(macroAlias, macroCacheDelegate.CourierEntityId) }, macroAlias);
            }
        }

        #endregion

        #region Alias Event Implementations

        private void SavedSenderWithAlias(object sender, EventArgs args)
        {
            // Here the sender itself is the entity, and Alias is bound at run time through
            // dynamic.
            dynamic entity = sender;
            String alias = entity.Alias;

            Type type = ((Object)entity).GetType();
            String typeName = type.FullName;

            CacheDelegate cacheDelegate = _cacheDelegates[typeName];

            // The alias serves as both the item key and the display name.
            cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(alias, cacheDelegate.CourierEntityId) }, alias);
        }

        private void DeletedSenderWithAlias(object sender, EventArgs args)
        {
            dynamic entity = sender;
            String alias = entity.Alias;

            Type type = ((Object)entity).GetType();
            String typeName = type.FullName;

            CacheDelegate cacheDelegate = _cacheDelegates[typeName];

            // Clearing uses the same alias key that the save handler sends, so the two match.
            cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(alias, cacheDelegate.CourierEntityId) }, alias);
        }

        #endregion

        #region UniqueId Event Implementations

        private void SavedSenderWithUniqueId(object sender, EventArgs args)
        {
            dynamic entity = sender;
            // The UniqueId member must convert to a Guid at run time, or the dynamic binding
            // throws.
            Guid uniqueId = entity.UniqueId;

            Type type = ((Object)entity).GetType();
            String typeName = type.FullName;

            CacheDelegate cacheDelegate = _cacheDelegates[typeName];

            // Guid.ToString() gives the hyphenated 36-character form, used as both key and name.
            cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(uniqueId.ToString(), cacheDelegate.CourierEntityId) }, uniqueId.ToString());
        }

        private void DeletedSenderWithUniqueId(object sender, EventArgs args)
        {
            dynamic entity = sender;
            Guid uniqueId = entity.UniqueId;

            Type type = ((Object)entity).GetType();
            String typeName = type.FullName;

            CacheDelegate cacheDelegate = _cacheDelegates[typeName];
            
            // The same ToString() form as in the save handler keeps the cleared key equal to the
            // sent one.
            cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(uniqueId.ToString(), cacheDelegate.CourierEntityId) }, uniqueId.ToString());
        }

        #endregion

        #endregion
    }
}
