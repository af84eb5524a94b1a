/*
 * Event handlers that add one item to a cache when an entity is saved and remove it when the
 * entity is deleted. Each handler reads an identifying value from the sender through dynamic
 * binding. It finds the cache delegate registered in _cacheDelegates under the sender's runtime
 * full type name. It then wraps the value in a single Courier ItemIdentifier tagged with that
 * delegate's entity id. Save handlers call SendToCache and delete handlers call ClearCache, both
 * with the delegate's provider type. Handlers differ only in which sender member supplies the key:
 * key, CultureAlias, Text, or Alias with Name.
 */
using System;
using Torrinex.CacheHandler.Models;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Services;

namespace Torrinex.CacheHandler.Managers
{
    internal partial class UmbracoEventManager : BaseEventManager
    {

        #region Save Events
        private void SavedSenderWithKey(dynamic sender, EventArgs args)
        {
            // This member is bound at run time, so the sender's actual type must expose a member
            // spelled exactly key. The value serves as both the identifier and the last argument.
            string key = sender.key;
            Type type = sender.GetType();
            string typeName = type.FullName;
            // The lookup uses the runtime type, so a subclass of a registered type resolves by its
            // own full name rather than its base's.
            var cacheDelegate = _cacheDelegates[typeName];

            // The array holds exactly one identifier, so each event caches only the sender itself.
            cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new Umbraco.Courier.Core.ItemIdentifier(key, cacheDelegate.CourierEntityId) }, key);
        }

        #endregion

        #region Delete Events
        private void DeletedSenderWithKey(dynamic sender, EventArgs args)
        {
            string key = sender.key;
            Type type = sender.GetType();
            string typeName = type.FullName;
            var cacheDelegate = _cacheDelegates[typeName];

            // This builds the same identifier as the save path, so an item cached on save is
            // cleared under the same key.
            cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, new[] { new Umbraco.Courier.Core.ItemIdentifier(key, cacheDelegate.CourierEntityId) }, key);
        }

        #endregion

        #region Save Events With CultureAlias

        private void SavedSenderWithCultureAlias(dynamic sender, EventArgs args)
        {
            // The CultureAlias value is read at run time and used in place of a key member.
            string key = sender.CultureAlias;
            Type type = sender.GetType();
            string typeName = type.FullName;
            var cacheDelegate = _cacheDelegates[typeName];

            cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new Umbraco.Courier.Core.ItemIdentifier(key, cacheDelegate.CourierEntityId) }, key);
        }

        #endregion

        #region Delete Events With CultureAlias
        private void DeletedSenderWithCultureAlias(dynamic sender, EventArgs args)
        {
            string key = sender.CultureAlias;
            Type type = sender.GetType();
            string typeName = type.FullName;
            var cacheDelegate = _cacheDelegates[typeName];

            cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, new[] { new Umbraco.Courier.Core.ItemIdentifier(key, cacheDelegate.CourierEntityId) }, key);
        }

        #endregion

        #region Save Events With Text

        private void SavedSenderWithText(dynamic sender, EventArgs args)
        {
            // The Text value is used as the key, so two senders with equal Text map to the same
            // cache identifier.
            string key = sender.Text;
            Type type = sender.GetType();
            string typeName = type.FullName;
            var cacheDelegate = _cacheDelegates[typeName];

            cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new Umbraco.Courier.Core.ItemIdentifier(key, cacheDelegate.CourierEntityId) }, key);
        }

        #endregion

        #region Delete Events With Text
        private void DeletedSenderWithText(dynamic sender, EventArgs args)
        {
            string key = sender.Text;
            Type type = sender.GetType();
            string typeName = type.FullName;
            var cacheDelegate = _cacheDelegates[typeName];

            cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, new[] { new Umbraco.Courier.Core.ItemIdentifier(key, cacheDelegate.CourierEntityId) }, key);
        }

        #endregion

        #region Save Events With AliasName

        private void SavedSenderWithAliasName(dynamic sender, EventArgs args)
        {
            string key = sender.Alias;
            string name = sender.Name;
            Type type = sender.GetType();
            string typeName = type.FullName;
            var cacheDelegate = _cacheDelegates[typeName];

            // Unlike the other handlers, the last argument is the sender's Name, while the
            // identifier still uses Alias.
            cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new Umbraco.Courier.Core.ItemIdentifier(key, cacheDelegate.CourierEntityId) }, name);
        }

        #endregion
    }
}
