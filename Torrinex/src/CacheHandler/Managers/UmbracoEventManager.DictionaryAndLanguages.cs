/*
 * Keeps a cache in step with dictionary item and language changes by handling their saved and
 * deleted events. Each handler walks the entities carried by the event arguments and picks a cache
 * delegate keyed by the entity's runtime type name. It then passes one identifier, built from the
 * entity's text key and the delegate's entity id, to either SendToCache or ClearCache.
 */
namespace Torrinex.CacheHandler.Managers
{
    using System;
    using System.Web;
    using global::Umbraco.Core;
    using global::Umbraco.Core.Models;
    using global::Umbraco.Core.Services;
    using global::Umbraco.Courier.Core;
    using Umbraco.Courier.Core.Enums;
    using Umbraco.Courier.Core.Helpers;
    using Umbraco.Courier.Core.ProviderModel;

    internal partial class UmbracoEventManager : BaseEventManager
    {
        private void SavedDictionaryItems(object sender, EventArgs args)
        {
            // The event arguments are read as dynamic, so SavedEntities is bound at runtime, and
            // arguments without that member fail with a runtime binder exception.
            foreach (dynamic item in ((dynamic)args).SavedEntities)
            {
                Guid id = item.Key;
                string name = item.ItemKey;

                Type itemType = item.GetType();
                string itemTypeName = itemType.FullName;

                // The lookup uses the entity's actual runtime type name rather than the declared
                // type, so that exact name must be registered in _cacheDelegates.
                var cacheDelegate = _cacheDelegates[itemTypeName];

                // Dictionary items are identified by their text ItemKey; a key "Home.Title"
                // becomes ItemIdentifier("Home.Title", CourierEntityId) and is passed again as the
                // last argument.
                cacheDelegate.SendToCache(
                    cacheDelegate.CourierItemProviderType,
                    new ItemIdentifier[] { new ItemIdentifier(name, cacheDelegate.CourierEntityId) },
                    name);
            }
        }

        private void DeletedDictionaryItems(object sender, EventArgs args)
        {
            foreach (dynamic item in ((dynamic)args).DeletedEntities)
            {
                Guid id = item.Key;
                string name = item.ItemKey;

                Type itemType = item.GetType();
                string itemTypeName = itemType.FullName;

                var cacheDelegate = _cacheDelegates[itemTypeName];

                // Deleted dictionary entries are identified by the text key used when saving.
                cacheDelegate.ClearCache(
                    cacheDelegate.CourierItemProviderType,
                    new ItemIdentifier[] { new ItemIdentifier(name, cacheDelegate.CourierEntityId) },
                    name);
            }
        }

        private void SavedLanguageItems(object sender, EventArgs args)
        {
            foreach (dynamic item in ((dynamic)args).SavedEntities)
            {
                // Languages are identified by their ISO code, for example "en-US", instead of a
                // key or id.
                string name = item.IsoCode;

                Type itemType = item.GetType();
                string itemTypeName = itemType.FullName;

                var cacheDelegate = _cacheDelegates[itemTypeName];

                cacheDelegate.SendToCache(
                    cacheDelegate.CourierItemProviderType,
                    new ItemIdentifier[] { new ItemIdentifier(name, cacheDelegate.CourierEntityId) },
                    name);
            }
        }

        private void DeletedLanguageItems(object sender, EventArgs args)
        {
            foreach (dynamic item in ((dynamic)args).DeletedEntities)
            {
                string name = item.IsoCode;

                Type itemType = item.GetType();
                string itemTypeName = itemType.FullName;

                var cacheDelegate = _cacheDelegates[itemTypeName];

                // The identifier is built exactly as in SavedLanguageItems, so the cleared entry
                // matches the one sent on save.
                cacheDelegate.ClearCache(
                    cacheDelegate.CourierItemProviderType,
                    new ItemIdentifier[] { new ItemIdentifier(name, cacheDelegate.CourierEntityId) },
                    name);
            }
        }
    }
}
