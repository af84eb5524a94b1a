/*
 * Turns save and delete events into cache updates by reading each event's payload through dynamic,
 * so the event arguments only need the members used at runtime. Each handler picks a CacheDelegate
 * from the shared _cacheDelegates lookup, builds ItemIdentifier entries from the item's Guid, and
 * passes them to SendToCache or ClearCache with the item's name.
 */
using System;
using System.Web;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Core.Models;
using Umbraco.Core.Services;

namespace Torrinex.CacheHandler.Managers
{
    internal partial class UmbracoEventManager : BaseEventManager
    {

        #region Event handlers

        #region Umbraco Forms (can't watch content anywhere, so can't use the umbraco events)
        private void FormsSavedEvent(object sender, EventArgs args)
        {
            // The form is reached through dynamic because args is typed only as EventArgs, and a
            // null Form skips the event with no cache call.
            if (((dynamic)args).Form != null)
            {

                Guid formId = ((dynamic)args).Form.Id;
                string formName = ((dynamic)args).Form.Name;

                // The lookup key is a fixed string rather than the runtime type name used for
                // saved entities below.
                CacheDelegate cacheDelegate = _cacheDelegates["Umbraco.Forms.Data.Storage.FormStorage"];
                cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType,
                                        new[] { new ItemIdentifier(formId.ToString(), cacheDelegate.CourierEntityId) },
                                        formName);
            }
        }

        private void FormsDeletedEvent(object sender, EventArgs args)
        {
            if (((dynamic)args).Form != null)
            {
                Guid formId = ((dynamic)args).Form.Id;
                string formName = ((dynamic)args).Form.Name;
                // This uses the same delegate and identifier as the save handler but calls
                // ClearCache instead of SendToCache.
                CacheDelegate cacheDelegate = _cacheDelegates["Umbraco.Forms.Data.Storage.FormStorage"];
                cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType,
                                        new[] { new ItemIdentifier(formId.ToString(), cacheDelegate.CourierEntityId) },
                                        formName);
            }
        }
        #endregion

        #region Umbraco
        private void SavedEntitiesWithKey(object sender, EventArgs args)
        {
            // SavedEntities is enumerated dynamically, and each entity is handled on its own.
            foreach (dynamic se in ((dynamic)args).SavedEntities)
            {
                Guid key = se.Key;
                string name = se.Name;
                Type entityType = se.GetType();
                // The key is the runtime type's full name, so a subclass or proxy type needs its
                // own entry in _cacheDelegates.
                string typeName = entityType.FullName;
                CacheDelegate cacheDelegate = _cacheDelegates[typeName];
                // With an empty CourierPropertiesId, one identifier is sent. Otherwise two are
                // sent, both built from the same key string: one tagged with CourierEntityId and
                // one with CourierPropertiesId.
                ItemIdentifier[] itemIdentifiers = cacheDelegate.CourierPropertiesId == Guid.Empty ? new[]
                                                                                                    { 
                                                                                                        new ItemIdentifier(key.ToString(), cacheDelegate.CourierEntityId)
                                                                                                    } :
                                                                                                    new[]
                                                                                                    { 
                                                                                                        new ItemIdentifier(key.ToString(), cacheDelegate.CourierEntityId),
                                                                                                        new ItemIdentifier(key.ToString(), cacheDelegate.CourierPropertiesId) 
                                                                                                    };
                cacheDelegate.SendToCache(
                    cacheDelegate.CourierItemProviderType,
                    itemIdentifiers,
                    name);
            }
        }
        #endregion

        #endregion
    }
}
