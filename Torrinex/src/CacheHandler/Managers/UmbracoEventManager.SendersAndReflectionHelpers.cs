/*
 * Turns content events from senders of varying types into cache updates, and resolves partial view
 * file paths through reflection. Each handler reads members off the sender at runtime through
 * `dynamic`. It then finds a CacheDelegate in _cacheDelegates by the sender's full type name, and
 * calls SendToCache or ClearCache with one ItemIdentifier built from that delegate's entity id.
 * The reflection helpers return an empty string rather than null for a missing property or a null
 * value. GetFilePathFromPartialViewEntity relies on that when it falls back from one path source
 * to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Torrinex.CacheHandler.FileSystems;
using Umbraco.Courier.Core;

namespace Torrinex.CacheHandler.Managers
{
    internal partial class UmbracoEventManager : BaseEventManager
    {
        private void DeletedSenderWithAliasName(object sender, EventArgs args)
        {
            // Alias and Name are bound at runtime, so a sender lacking either member fails here
            // before any cache lookup.
            dynamic senderItem = sender;
            string alias = senderItem.Alias;
            string name = senderItem.Name;
            Type type = senderItem.GetType();
            string typeFullName = type.FullName;
            // The handler only works for sender types whose full name was registered as a key in
            // _cacheDelegates.
            CacheDelegate cacheDelegate = _cacheDelegates[typeFullName];

            // The alias identifies the item, and the name is passed along to ClearCache.
            cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(alias, cacheDelegate.CourierEntityId) }, name);
        }

        private void SavedSenderWithAliasText(object sender, EventArgs args)
        {
            dynamic senderItem = sender;
            string alias = senderItem.Alias;
            string text = senderItem.Text;
            Type type = senderItem.GetType();
            string typeFullName = type.FullName;
            CacheDelegate cacheDelegate = _cacheDelegates[typeFullName];
            // The save path sends the sender's Text as the payload, keyed by its Alias.
            cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(alias, cacheDelegate.CourierEntityId) }, text);
        }

        private void DeletedSenderWithAliasText(object sender, EventArgs args)
        {
            dynamic senderItem = sender;
            string alias = senderItem.Alias;
            string text = senderItem.Text;
            Type type = senderItem.GetType();
            string typeFullName = type.FullName;
            CacheDelegate cacheDelegate = _cacheDelegates[typeFullName];

            cacheDelegate.ClearCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(alias, cacheDelegate.CourierEntityId) }, text);
        }

        private void SavedStylesheetProperty(object sender, EventArgs args)
        {
            dynamic senderItem = sender;
            // StyleSheet is invoked as a method on the sender, and its Text becomes both the
            // identifier and the payload.
            var styleSheet = senderItem.StyleSheet();
            string text = styleSheet.Text;
            Type type = senderItem.GetType();
            string typeFullName = type.FullName;
            CacheDelegate cacheDelegate = _cacheDelegates[typeFullName];

            cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(text, cacheDelegate.CourierEntityId) }, text);
        }

        private void AccessChangeEvent(object sender, EventArgs args)
        {
            Type type = sender.GetType();
            string typeFullName = type.FullName;
            // The change is always keyed by this fixed file name, whatever the sender holds.
            string sectionFileName = "access.config";

            CacheDelegate cacheDelegate = _cacheDelegates[typeFullName];

            cacheDelegate.SendToCache(cacheDelegate.CourierItemProviderType, new[] { new ItemIdentifier(sectionFileName, cacheDelegate.CourierEntityId) }, sectionFileName);
        }

        private IList GetPropertyAsList(EventArgs args, string nameOfList)
        {
            var propertyInfo = args.GetType().GetProperty(nameOfList);
            // The `as` cast yields null when the property's value is not an IList.
            var list = propertyInfo.GetValue(args, null) as IList;
            return list;
        }

        private string GetPropertyValueAsString(Type entityType, object entity, string propertyName)
        {
            PropertyInfo propertyInfo = entityType.GetProperty(propertyName);

            // A missing property gives an empty string, so callers can treat "absent" and "null"
            // alike with IsNullOrEmpty.
            if (propertyInfo == null)
                return string.Empty;

            object value = propertyInfo.GetValue(entity);

            if (value != null)
                return value.ToString();

            return string.Empty;
        }

        private PartialViewInfo GetFilePathFromPartialViewEntity(object entity, Type entityType)
        {
            // VirtualPath wins when it is set; the other sources are consulted only when it is
            // empty.
            var path = GetPropertyValueAsString(entityType, entity, "VirtualPath");

            if (string.IsNullOrEmpty(path))
            {
                var basePath = GetPropertyValueAsString(entityType, entity, "BasePath");
                var fileName = GetPropertyValueAsString(entityType, entity, "FileName");

                // Name is probed only when both BasePath and FileName are empty. If just one is
                // set, the two are still concatenated.
                if (string.IsNullOrEmpty(basePath) && string.IsNullOrEmpty(fileName))
                {
                    fileName = GetPropertyValueAsString(entityType, entity, "Name");
                    var currentDirectoryPath = Path.Combine("Views", "Partials", fileName);
                    if (_fileSystem.RelativeFilePathExists(currentDirectoryPath))
                    {
                        return new PartialViewInfo(currentDirectoryPath, false);
                    }

                    // The plain Partials folder is checked before MacroPartials, so a file present
                    // in both resolves as non-macro.
                    var currentMacroDirectoryPath = Path.Combine("Views", "MacroPartials", fileName);
                    if (_fileSystem.RelativeFilePathExists(currentMacroDirectoryPath))
                    {
                        return new PartialViewInfo(currentMacroDirectoryPath, true);
                    }
                }
                else
                {
                    // The two parts are joined with no separator, so BasePath is expected to end
                    // with one. For example, "Views/Partials/" + "Nav.cshtml".
                    path = basePath + fileName;
                }
            }
            // If neither probed file exists, path is still empty here, and the result has an empty
            // path and a false macro flag. Otherwise, "~/Views/MacroPartials/Nav.cshtml" yields
            // true because the match ignores case.
            var macro = path.ToLowerInvariant().Contains("macro");
            return new PartialViewInfo(path,macro);
        }

    }
}
