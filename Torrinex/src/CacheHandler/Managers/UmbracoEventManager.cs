/*
 * Builds a table of event sources and hooks cache work onto their events. The constructor first
 * looks through the given assemblies and indexes top-level classes from chosen namespaces, plus
 * the public nested types of the legacy Dictionary type, by full name in _typeLookup.
 * InitializeEventSubscription then checks that table for each known service or business-logic
 * type. For each one it finds, it adds CacheDelegate entries keyed by an entity type's full name,
 * each holding a provider id, an item type and the ClearCache/SendToCache callbacks. It then asks
 * the EventSubscriber to attach named events of that type to named handlers, often with version
 * bounds. Indexing must finish before subscription, because subscription only acts on types
 * already in the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Messaging;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Diagnostics;
using Umbraco.Courier.ItemProviders;

namespace Torrinex.CacheHandler.Managers
{
    internal partial class UmbracoEventManager : BaseEventManager
    {
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// All Subscribe calls go through this one subscriber, which also received the running
        /// version at construction.
        /// </summary>
        private readonly EventSubscriber _eventSubscriber;
        /// <summary>
        /// Maps a CLR full name to its Type, such as "Umbraco.Core.Services.FileService".
        /// Dictionary.Add throws ArgumentException on a duplicate key, so a full name reached by
        /// two scans would abort construction.
        /// </summary>
        private readonly IDictionary<string, Type> _typeLookup = new Dictionary<string, Type>();
        /// <summary>
        /// Keyed by the full name of the entity type an event carries, not by the service that
        /// raises it. For example, the ContentTypeService block fills four keys from
        /// "Umbraco.Core.Models.ContentType" to "Umbraco.Core.Models.MediaTypeContainer". Different
        /// keys may share a provider id and item type, as PartialView and Script both do.
        /// </summary>
        private readonly IDictionary<string, CacheDelegate> _cacheDelegates = new Dictionary<string, CacheDelegate>();

        public UmbracoEventManager(IFileSystem fileSystem, IMessagingService messagingService, Version currentVersion, Assembly[] assemblies) : base(fileSystem, messagingService)
        {
            // The using block wraps every indexing and subscription step, so the trace spans all
            // of them, and Dispose still runs if a step throws.
            using (CourierBenchmark.TraceDuration<UmbracoEventManager>("Initializing manager and subscribing to events", "Completed event subscription"))
            {
                _fileSystem = fileSystem;
                // The subscriber gets this manager and the running version, but it isn't used
                // until InitializeEventSubscription runs below.
                _eventSubscriber = new EventSubscriber(this, currentVersion);

                // An assembly that isn't in the array is skipped without error, so a site without
                // the Forms assembly simply gets no Forms subscriptions. All scans must come
                // before InitializeEventSubscription, which only sees what they indexed.
                this.InitializeUmbracoCoreTypes(assemblies, "Umbraco.Core.dll", "Umbraco.Core.Services");
                this.InitializeUmbracoCoreTypes(assemblies, "cms.dll", "umbraco.cms.businesslogic.web", "umbraco.cms.businesslogic.member", "umbraco.cms.businesslogic.language", "umbraco.cms.businesslogic.macro", "umbraco.cms.businesslogic.template");
                this.InitializeUmbracoCoreTypes(assemblies, "Umbraco.Forms.Core.dll", "Umbraco.Forms.Data.Storage");
                // This needs its own call because InitializeUmbracoCoreTypes leaves out nested
                // types, and the legacy DictionaryItem is nested inside Dictionary.
                this.InitializeUmbracoCoreNestedType(assemblies, "cms.dll", "umbraco.cms.businesslogic.Dictionary");
                this.InitializeEventSubscription();
            }
        }

        /// <summary>
        /// Picks the first assembly whose manifest module file name matches, ignoring case. It then
        /// indexes each class whose namespace equals one of the given names exactly and
        /// case-sensitively, and that isn't nested. Types in sub-namespaces aren't included:
        /// "Umbraco.Core.Services.Foo" matches, "Umbraco.Core.Services.Sub.Foo" does not.
        /// Assembly.GetTypes can throw ReflectionTypeLoadException when some types fail to load,
        /// and that would abort construction.
        /// </summary>
        private void InitializeUmbracoCoreTypes(IEnumerable<Assembly> assemblies, string assemblyName, params string[] namespaces)
        {
            var assembly = assemblies.FirstOrDefault(x => x.ManifestModule.Name.Equals(assemblyName, StringComparison.InvariantCultureIgnoreCase));

            if (assembly != null)
            {
                foreach (var @namespace in namespaces)
                {
                    // The local copy gives the deferred Where lambda its own variable for each
                    // pass. The query is enumerated within the same pass.
                    var ns = @namespace;
                    // Types in the global namespace have a null Namespace, so that check must come
                    // before Equals.
                    var types = assembly.GetTypes().Where(x => x.Namespace != null && x.Namespace.Equals(ns) && x.IsClass && !x.IsNested);

                    foreach (var type in types)
                    {
                        // Keys come from Type.FullName, so entries from the cms scan keep their
                        // lowercase "umbraco.cms…" spelling and can't collide with "Umbraco.Core…"
                        // keys.
                        this._typeLookup.Add(type.FullName, type);
                    }
                }
            }
        }

        private void InitializeUmbracoCoreNestedType(IEnumerable<Assembly> assemblies, string assemblyName, string specificType)
        {
            // Uses the same case-insensitive module-name match as InitializeUmbracoCoreTypes.
            var assembly = assemblies.FirstOrDefault(x => x.ManifestModule.Name.Equals(assemblyName, StringComparison.InvariantCultureIgnoreCase));

            if (assembly != null)
            {
                // Assembly.GetType with a single argument matches the name case-sensitively.
                var type = assembly.GetType(specificType);
                // Only public nested types are returned. The Instance flag does not filter nested
                // types. The key is the CLR full name with '+', as the Dictionary block expects.
                var types = type.GetNestedTypes(BindingFlags.Instance | BindingFlags.Public);

                foreach (var nestedType in types)
                {
                    // This yields a key such as
                    // "umbraco.cms.businesslogic.Dictionary+DictionaryItem", which is the exact
                    // string tested near the end of InitializeEventSubscription.
                    this._typeLookup.Add(nestedType.FullName, nestedType);
                }
            }
        }

        /// <summary>
        /// A series of independent blocks, each guarded by ContainsKey on a source type, so one
        /// missing type only skips its own block. Subscribe takes a lower and an upper version,
        /// only a lower one, or none. Where an event changes handler, the same version closes one
        /// call and opens the next. For example, SavedContentType goes to SavedEntitiesWithAlias
        /// for 6.0.0–7.3.0 and to SavedEntitiesWithKey from 7.3.0.
        /// </summary>
        private void InitializeEventSubscription()
        {
            // These shared bounds are reused across blocks. Some blocks create their own instances
            // with equal values, such as version710Subscribe and version710Remove, which both
            // equal 7.1.0.
            var version600 = new Version(6, 0, 0);
            var version700 = new Version(7, 0, 0);
            var version710 = new Version(7, 1, 0);
            var version730 = new Version(7, 3, 0);
            var version740 = new Version(7, 4, 0);
            var version760 = new Version(7, 6, 0);

            if (this._typeLookup.ContainsKey("Umbraco.Core.Services.ContentTypeService"))
            {
                this._cacheDelegates.Add("Umbraco.Core.Models.ContentType", new CacheDelegate(ItemProviderIds.documentTypeItemProviderGuid, typeof(DocumentType), ClearCache, SendToCache));
                this._cacheDelegates.Add("Umbraco.Core.Models.MediaType", new CacheDelegate(ItemProviderIds.mediaTypeItemProviderGuid, typeof(MediaType), ClearCache, SendToCache));
                this._cacheDelegates.Add("Umbraco.Core.Models.ContentTypeContainer", new CacheDelegate(ItemProviderIds.documentTypeContainerItemProviderGuid, typeof(DocumentTypeContainer), ClearCache, SendToCache));
                this._cacheDelegates.Add("Umbraco.Core.Models.MediaTypeContainer", new CacheDelegate(ItemProviderIds.mediaTypeContainerItemProviderGuid, typeof(MediaTypeContainer), ClearCache, SendToCache));

                // The ContainsKey test above ensures this indexer finds the key.
                var type = this._typeLookup["Umbraco.Core.Services.ContentTypeService"];

                this._eventSubscriber.Subscribe(version600, version730, type, "SavedContentType", "SavedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(version600, version730, type, "DeletedContentType", "DeletedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(version730, type, "SavedContentType", "SavedEntitiesWithKey");
                // Move events are subscribed only from 7.4.0 and only with a key-based handler,
                // with no alias-based counterpart.
                this._eventSubscriber.Subscribe(version740, type, "MovedContentType", "MovedEntitiesWithKey");
                this._eventSubscriber.Subscribe(version730, type, "DeletedContentType", "DeletedEntitiesWithKey");

                this._eventSubscriber.Subscribe(version600, version730, type, "SavedMediaType", "SavedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(version600, version730, type, "DeletedMediaType", "DeletedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(version730, type, "SavedMediaType", "SavedEntitiesWithKey");
                this._eventSubscriber.Subscribe(version740, type, "MovedMediaType", "MovedEntitiesWithKey");
                this._eventSubscriber.Subscribe(version730, type, "DeletedMediaType", "DeletedEntitiesWithKey");

                // Container events use handlers of the same name and start at 7.4.0, matching the
                // container cache entries added above.
                this._eventSubscriber.Subscribe(version740, type, "SavedContentTypeContainer", "SavedContentTypeContainer");
                this._eventSubscriber.Subscribe(version740, type, "SavedMediaTypeContainer", "SavedMediaTypeContainer");
                this._eventSubscriber.Subscribe(version740, type, "DeletedContentTypeContainer", "DeletedContentTypeContainer");
                this._eventSubscriber.Subscribe(version740, type, "DeletedMediaTypeContainer", "DeletedMediaTypeContainer");
            }

            if (this._typeLookup.ContainsKey("Umbraco.Core.Services.DataTypeService"))
            {
                // The entity key is DataTypeDefinition, but the cached item type is DataType.
                this._cacheDelegates.Add("Umbraco.Core.Models.DataTypeDefinition", new CacheDelegate(ItemProviderIds.dataTypeItemProviderGuid, typeof(DataType), ClearCache, SendToCache));
                this._cacheDelegates.Add("Umbraco.Core.Models.DataTypeContainer", new CacheDelegate(ItemProviderIds.dataTypeContainerItemProviderGuid, typeof(DataTypeContainer), ClearCache, SendToCache));

                var type = this._typeLookup["Umbraco.Core.Services.DataTypeService"];

                // With no version arguments, Saved and Deleted are requested whatever version is
                // running. Only the container events carry a 7.4.0 bound.
                this._eventSubscriber.Subscribe(type, "Saved", "SavedEntitiesWithKey");
                this._eventSubscriber.Subscribe(type, "Deleted", "DeletedEntitiesWithKey");
                this._eventSubscriber.Subscribe(version740, type, "SavedContainer", "SavedDataTypeContainer");
                this._eventSubscriber.Subscribe(version740, type, "DeletedContainer", "DeletedDataTypeContainer");
            }

            if (this._typeLookup.ContainsKey("Umbraco.Core.Services.LocalizationService"))
            {
                this._cacheDelegates.Add("Umbraco.Core.Models.DictionaryItem", new CacheDelegate(ItemProviderIds.dictionaryItemProviderGuid, typeof(DictionaryItem), ClearCache, SendToCache));
                this._cacheDelegates.Add("Umbraco.Core.Models.Language", new CacheDelegate(ItemProviderIds.languageItemProviderGuid, typeof(Language), ClearCache, SendToCache));

                var type = this._typeLookup["Umbraco.Core.Services.LocalizationService"];

                // The LocalizationService events carry no version bounds. They can therefore
                // coexist with the legacy Language and DictionaryItem subscriptions further down,
                // which run from 6.0.0 to 7.3.0.
                this._eventSubscriber.Subscribe(type, "SavedDictionaryItem", "SavedDictionaryItems");
                this._eventSubscriber.Subscribe(type, "DeletedDictionaryItem", "DeletedDictionaryItems");
                this._eventSubscriber.Subscribe(type, "SavedLanguage", "SavedLanguageItems");
                this._eventSubscriber.Subscribe(type, "DeletedLanguage", "DeletedLanguageItems");
            }

            if (this._typeLookup.ContainsKey("Umbraco.Core.Services.FileService"))
            {
                this._cacheDelegates.Add("Umbraco.Core.Models.Template", new CacheDelegate(ItemProviderIds.templateItemProviderGuid, typeof(Template), ClearCache, SendToCache));
                // Partial views and scripts both map to the generic File provider and type.
                // Stylesheets and their properties each get a dedicated provider.
                this._cacheDelegates.Add("Umbraco.Core.Models.PartialView", new CacheDelegate(ItemProviderIds.FileItemProviderGuid, typeof(File), ClearCache, SendToCache));
                this._cacheDelegates.Add("Umbraco.Core.Models.Script", new CacheDelegate(ItemProviderIds.FileItemProviderGuid, typeof(File), ClearCache, SendToCache));
                this._cacheDelegates.Add("Umbraco.Core.Models.Stylesheet", new CacheDelegate(ItemProviderIds.stylesheetItemProviderGuid, typeof(Stylesheet), ClearCache, SendToCache));
                this._cacheDelegates.Add("Umbraco.Core.Models.StylesheetProperty", new CacheDelegate(ItemProviderIds.stylesheetPropertyItemProviderGuid, typeof(StylesheetProperty), ClearCache, SendToCache));

                var type = this._typeLookup["Umbraco.Core.Services.FileService"];

                // Templates are handled by alias, while scripts and stylesheets are handled by
                // virtual path. None of these six calls is version-bounded.
                this._eventSubscriber.Subscribe(type, "SavedTemplate", "SavedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(type, "DeletedTemplate", "DeletedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(type, "SavedScript", "SavedEntitiesWithVirtualPath");
                this._eventSubscriber.Subscribe(type, "DeletedScript", "DeletedEntitiesWithVirtualPath");
                this._eventSubscriber.Subscribe(type, "SavedStylesheet", "SavedEntitiesWithVirtualPath");
                this._eventSubscriber.Subscribe(type, "DeletedStylesheet", "DeletedEntitiesWithVirtualPath");

                var version715 = new Version(7, 1, 5);

                // Partial views start at 7.1.5. They also subscribe a Created event, with a
                // handler for a single entity where the others handle several.
                this._eventSubscriber.Subscribe(version715, type, "CreatedPartialView", "CreatedEntityWithBasePath");
                this._eventSubscriber.Subscribe(version715, type, "SavedPartialView", "SavedEntitiesWithBasePath");
                this._eventSubscriber.Subscribe(version715, type, "DeletedPartialView", "DeletedEntitiesWithBasePath");
            }

            if (this._typeLookup.ContainsKey("Umbraco.Core.Services.MacroService"))
            {
                this._cacheDelegates.Add("Umbraco.Core.Models.Macro", new CacheDelegate(ItemProviderIds.macroItemProviderGuid, typeof(Macro), ClearCache, SendToCache));

                var type = this._typeLookup["Umbraco.Core.Services.MacroService"];

                // Macros switch from alias-based to key-based handlers at 7.6.0, later than the
                // 7.3.0 switch used for content types and member types.
                this._eventSubscriber.Subscribe(version600, version760, type, "Saved", "SavedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(version600, version760, type, "Deleted", "DeletedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(version760, type, "Saved", "SavedEntitiesWithKey");
                this._eventSubscriber.Subscribe(version760, type, "Deleted", "DeletedEntitiesWithKey");
            }

            if (this._typeLookup.ContainsKey("Umbraco.Core.Services.RelationService"))
            {
                this._cacheDelegates.Add("Umbraco.Core.Models.RelationType", new CacheDelegate(ItemProviderIds.relationTypeItemProviderGuid, typeof(RelationType), ClearCache, SendToCache));

                var type = this._typeLookup["Umbraco.Core.Services.RelationService"];

                // Relation types use the same 7.6.0 split as macros.
                this._eventSubscriber.Subscribe(version600, version760, type, "SavedRelationType", "SavedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(version600, version760, type, "DeletedRelationType", "DeletedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(version760, type, "SavedRelationType", "SavedEntitiesWithKey");
                this._eventSubscriber.Subscribe(version760, type, "DeletedRelationType", "DeletedEntitiesWithKey");
            }

            if (this._typeLookup.ContainsKey("Umbraco.Core.Services.MemberTypeService"))
            {
                this._cacheDelegates.Add("Umbraco.Core.Models.MemberType", new CacheDelegate(ItemProviderIds.memberTypeItemProviderGuid, typeof(MemberType), ClearCache, SendToCache));

                var type = this._typeLookup["Umbraco.Core.Services.MemberTypeService"];

                // The service-based member type events start at 7.1.0, where the legacy member
                // type block below ends. Across the two blocks, a version such as 7.0.0 gets only
                // the legacy events, and 7.2.0 only the service ones.
                this._eventSubscriber.Subscribe(version710, version730, type, "Saved", "SavedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(version710, version730, type, "Deleted", "DeletedEntitiesWithAlias");
                this._eventSubscriber.Subscribe(version730, type, "Saved", "SavedEntitiesWithKey");
                this._eventSubscriber.Subscribe(version730, type, "Deleted", "DeletedEntitiesWithKey");
            }

            if (this._typeLookup.ContainsKey("Umbraco.Core.Services.MemberGroupService"))
            {
                this._cacheDelegates.Add("Umbraco.Core.Models.MemberGroup", new CacheDelegate(ItemProviderIds.memberGroupItemProviderGuid, typeof(MemberGroup), ClearCache, SendToCache));

                var type = this._typeLookup["Umbraco.Core.Services.MemberGroupService"];
                var version710Subscribe = new Version(7, 1, 0);

                // Member groups have no alias-based phase here; key-based handling starts at
                // 7.1.0, the point where the legacy MemberGroup block ends.
                this._eventSubscriber.Subscribe(version710Subscribe, type, "Saved", "SavedEntitiesWithKey");
                this._eventSubscriber.Subscribe(version710Subscribe, type, "Deleted", "DeletedEntitiesWithKey");
            }

            // The legacy cms blocks subscribe to the business-logic type itself rather than to a
            // service, and use "Sender" handlers. Each cache key is the legacy type's own full
            // name.
            if (this._typeLookup.ContainsKey("umbraco.cms.businesslogic.member.MemberType"))
            {
                this._cacheDelegates.Add("umbraco.cms.businesslogic.member.MemberType", new CacheDelegate(ItemProviderIds.memberTypeItemProviderGuid, typeof(MemberType), ClearCache, SendToCache));

                var type = this._typeLookup["umbraco.cms.businesslogic.member.MemberType"];
                var version710Remove = new Version(7, 1, 0);

                // New and AfterSave route to the same save handler, so creating an item and saving
                // it are handled alike.
                this._eventSubscriber.Subscribe(version600, version710Remove, type, "New", "SavedSenderWithAlias");
                this._eventSubscriber.Subscribe(version600, version710Remove, type, "AfterSave", "SavedSenderWithAlias");
                this._eventSubscriber.Subscribe(version600, version710Remove, type, "AfterDelete", "DeletedSenderWithAlias");
            }

            if (this._typeLookup.ContainsKey("umbraco.cms.businesslogic.member.MemberGroup"))
            {
                this._cacheDelegates.Add("umbraco.cms.businesslogic.member.MemberGroup", new CacheDelegate(ItemProviderIds.memberGroupItemProviderGuid, typeof(MemberGroup), ClearCache, SendToCache));

                var type = this._typeLookup["umbraco.cms.businesslogic.member.MemberGroup"];
                var version710Remove = new Version(7, 1, 0);

                // Legacy member groups are identified through a UniqueId-based handler rather than
                // an alias one.
                this._eventSubscriber.Subscribe(version600, version710Remove, type, "New", "SavedSenderWithUniqueId");
                this._eventSubscriber.Subscribe(version600, version710Remove, type, "AfterSave", "SavedSenderWithUniqueId");
                this._eventSubscriber.Subscribe(version600, version710Remove, type, "AfterDelete", "DeletedSenderWithUniqueId");
            }

            if (this._typeLookup.ContainsKey("umbraco.cms.businesslogic.language.Language"))
            {
                this._cacheDelegates.Add("umbraco.cms.businesslogic.language.Language", new CacheDelegate(ItemProviderIds.languageItemProviderGuid, typeof(Umbraco.Courier.ItemProviders.Language), ClearCache, SendToCache));

                var type = this._typeLookup["umbraco.cms.businesslogic.language.Language"];
                var removeSubscriber = new Version(7, 3, 0);

                // These legacy Language events run from 6.0.0 to 7.3.0, while the
                // LocalizationService Language events above have no bounds.
                this._eventSubscriber.Subscribe(version600, removeSubscriber, type, "New", "SavedSenderWithCultureAlias");
                this._eventSubscriber.Subscribe(version600, removeSubscriber, type, "AfterSave", "SavedSenderWithCultureAlias");
                this._eventSubscriber.Subscribe(version600, removeSubscriber, type, "AfterDelete", "DeletedSenderWithCultureAlias");
            }

            if (this._typeLookup.ContainsKey("umbraco.cms.businesslogic.Dictionary+DictionaryItem"))
            {
                this._cacheDelegates.Add("umbraco.cms.businesslogic.Dictionary+DictionaryItem", new CacheDelegate(ItemProviderIds.dictionaryItemProviderGuid, typeof(DictionaryItem), ClearCache, SendToCache));

                var type = this._typeLookup["umbraco.cms.businesslogic.Dictionary+DictionaryItem"];
                var removeSubscriber = new Version(7, 3, 0);

                this._eventSubscriber.Subscribe(version600, removeSubscriber, type, "New", "SavedSenderWithKey");
                // The legacy dictionary item is hooked on Saving rather than an AfterSave event,
                // and its save and delete handlers are key-based.
                this._eventSubscriber.Subscribe(version600, removeSubscriber, type, "Saving", "SavedSenderWithKey");
                this._eventSubscriber.Subscribe(version600, removeSubscriber, type, "Deleted", "DeletedSenderWithKey");
            }

            if (this._typeLookup.ContainsKey("umbraco.cms.businesslogic.macro.Macro"))
            {
                this._cacheDelegates.Add("umbraco.cms.businesslogic.macro.Macro", new CacheDelegate(ItemProviderIds.macroItemProviderGuid, typeof(Macro), ClearCache, SendToCache));

                var type = this._typeLookup["umbraco.cms.businesslogic.macro.Macro"];

                // Legacy macro events only cover 6.0.0–7.0.0. Unlike most other legacy blocks,
                // this one doesn't subscribe New.
                this._eventSubscriber.Subscribe(version600, version700, type, "AfterSave", "SavedSenderWithAliasName");
                this._eventSubscriber.Subscribe(version600, version700, type, "AfterDelete", "DeletedSenderWithAliasName");
            }

            if (this._typeLookup.ContainsKey("umbraco.cms.businesslogic.template.Template"))
            {
                this._cacheDelegates.Add("umbraco.cms.businesslogic.template.Template", new CacheDelegate(ItemProviderIds.templateItemProviderGuid, typeof(Template), ClearCache, SendToCache));

                var type = this._typeLookup["umbraco.cms.businesslogic.template.Template"];

                // Legacy templates stop at 7.3.0, the same bound used for legacy stylesheets,
                // languages and dictionary items.
                this._eventSubscriber.Subscribe(version600, version730, type, "New", "SavedSenderWithAliasText");
                this._eventSubscriber.Subscribe(version600, version730, type, "AfterSave", "SavedSenderWithAliasText");
                this._eventSubscriber.Subscribe(version600, version730, type, "AfterDelete", "DeletedSenderWithAliasText");
            }

            if (this._typeLookup.ContainsKey("umbraco.cms.businesslogic.web.StyleSheet"))
            {
                this._cacheDelegates.Add("umbraco.cms.businesslogic.web.StyleSheet", new CacheDelegate(ItemProviderIds.stylesheetItemProviderGuid, typeof(Stylesheet), ClearCache, SendToCache));

                var type = this._typeLookup["umbraco.cms.businesslogic.web.StyleSheet"];

                this._eventSubscriber.Subscribe(version600, version730, type, "New", "SavedSenderWithText");
                this._eventSubscriber.Subscribe(version600, version730, type, "AfterSave", "SavedSenderWithText");
                this._eventSubscriber.Subscribe(version600, version730, type, "AfterDelete", "DeletedSenderWithText");
            }

            if (this._typeLookup.ContainsKey("umbraco.cms.businesslogic.web.StylesheetProperty"))
            {
                // The property is cached under the stylesheet provider and Stylesheet type, unlike
                // the Core StylesheetProperty in the FileService block, which has its own provider.
                this._cacheDelegates.Add("umbraco.cms.businesslogic.web.StylesheetProperty", new CacheDelegate(ItemProviderIds.stylesheetItemProviderGuid, typeof(Stylesheet), ClearCache, SendToCache));

                var type = this._typeLookup["umbraco.cms.businesslogic.web.StylesheetProperty"];
                var version720 = new Version(7, 2, 0);

                // Only New and AfterSave are subscribed, with no delete event, and the bound ends
                // at 7.2.0 instead of 7.3.0.
                this._eventSubscriber.Subscribe(version600, version720, type, "New", "SavedStylesheetProperty");
                this._eventSubscriber.Subscribe(version600, version720, type, "AfterSave", "SavedStylesheetProperty");
            }

            if (this._typeLookup.ContainsKey("Umbraco.Forms.Data.Storage.FormStorage"))
            {
                // The provider id is a Guid literal rather than an ItemProviderIds member, and
                // forms are cached as the generic File type.
                this._cacheDelegates.Add("Umbraco.Forms.Data.Storage.FormStorage", new CacheDelegate(new Guid("562c63d0-9635-4276-9697-48dec50cdef4"), typeof(File), ClearCache, SendToCache));

                var type = this._typeLookup["Umbraco.Forms.Data.Storage.FormStorage"];

                // Created and Saved both go to FormsSavedEvent. None of the Forms subscriptions is
                // version-bounded.
                this._eventSubscriber.Subscribe(type, "Created", "FormsSavedEvent");
                this._eventSubscriber.Subscribe(type, "Saved", "FormsSavedEvent");
                this._eventSubscriber.Subscribe(type, "Deleted", "FormsDeletedEvent");
            }
        }
    }
}
