// Stand-in for the CMS host: the schema services keep their entities in the database where the
// persistence provider reads them too, the others in one file under the site's App_Data; each Save
// and Delete raises the static event that a real host raises, with the entity in the event args.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Umbraco.Core.Events;
using Umbraco.Core.IO;
using Umbraco.Core.Models;
using Umbraco.Core.Models.EntityBase;
using Umbraco.Core.Persistence;
using File = System.IO.File;

namespace Umbraco.Core.Services
{
    /// <summary>
    /// Holds a service's entities in memory and, for every service together, in one file under the
    /// site's App_Data, from which they are read again at the next start.
    /// </summary>
    public abstract class MemoryService
    {
        /// <summary>
        /// Languages, templates, scripts, stylesheets, partial views, macros, relation types and
        /// member groups all end up in this one JSON file. Umbraco keeps languages, macros,
        /// relation types and member groups in database tables, and writes templates, scripts,
        /// stylesheets and partial views as files under the site.
        /// </summary>
        private static readonly string HeldPath = IOHelper.MapPath("~/App_Data/HostEntities.json");
        private static readonly JsonSerializerSettings HeldSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, Formatting = Formatting.Indented };
        private static readonly Dictionary<string, List<IEntity>> Held = File.Exists(HeldPath)
            ? JsonConvert.DeserializeObject<Dictionary<string, List<IEntity>>>(File.ReadAllText(HeldPath), HeldSettings)
            : new Dictionary<string, List<IEntity>>();
        private static int _nextId = Held.Values.SelectMany(x => x).Select(x => x.Id).Concat(new[] { 1000 }).Max();
        private readonly List<IEntity> _entities;

        protected MemoryService()
        {
            lock (Held)
            {
                if (!Held.TryGetValue(GetType().Name, out _entities))
                    Held[GetType().Name] = _entities = new List<IEntity>();
            }
        }

        public virtual IEnumerable<IEntity> GetAll()
        {
            lock (Held)
                return _entities.ToList();
        }

        protected void Store(IEntity entity)
        {
            lock (Held)
            {
                if (entity.Id == 0)
                    entity.Id = ++_nextId;
                _entities.RemoveAll(x => x.Key == entity.Key);
                _entities.Add(entity);
                Write();
            }
        }

        protected void Remove(IEntity entity)
        {
            lock (Held)
            {
                _entities.RemoveAll(x => x.Key == entity.Key);
                Write();
            }
        }

        private static void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HeldPath));
            File.WriteAllText(HeldPath, JsonConvert.SerializeObject(Held, HeldSettings));
        }

        protected static IEnumerable<T> One<T>(T entity)
        {
            return new[] { entity };
        }
    }

    /// <summary>
    /// Document and media types live in the database; their containers in memory.
    /// </summary>
    public class ContentTypeService : MemoryService
    {
        private readonly ContentTypeStore _store;

        public ContentTypeService(Database database)
        {
            _store = new ContentTypeStore(database);
        }

        /// <summary>
        /// In this stub, every Save and Delete raises only the event that follows the change.
        /// Umbraco also raises a Saving or Deleting event beforehand, and a handler can cancel that
        /// one to stop the change.
        /// </summary>
        public static event TypedEventHandler<ContentTypeService, SaveEventArgs<IContentType>> SavedContentType;
        public static event TypedEventHandler<ContentTypeService, DeleteEventArgs<IContentType>> DeletedContentType;
        public static event TypedEventHandler<ContentTypeService, SaveEventArgs<IMediaType>> SavedMediaType;
        public static event TypedEventHandler<ContentTypeService, DeleteEventArgs<IMediaType>> DeletedMediaType;
        public static event TypedEventHandler<ContentTypeService, SaveEventArgs<EntityContainer>> SavedContentTypeContainer;
        public static event TypedEventHandler<ContentTypeService, SaveEventArgs<EntityContainer>> SavedMediaTypeContainer;
        public static event TypedEventHandler<ContentTypeService, DeleteEventArgs<EntityContainer>> DeletedContentTypeContainer;
        public static event TypedEventHandler<ContentTypeService, DeleteEventArgs<EntityContainer>> DeletedMediaTypeContainer;

        public override IEnumerable<IEntity> GetAll()
        {
            return base.GetAll().Concat(_store.GetAll<ContentType>(ContentTypeStore.DocumentType)).Concat(_store.GetAll<MediaType>(ContentTypeStore.MediaType));
        }

        public void Save(IContentType contentType)
        {
            _store.Save((ContentTypeBase)contentType, ContentTypeStore.DocumentType);
            SavedContentType?.Invoke(this, new SaveEventArgs<IContentType>(One(contentType)));
        }

        public void Delete(IContentType contentType)
        {
            _store.Delete((ContentTypeBase)contentType);
            DeletedContentType?.Invoke(this, new DeleteEventArgs<IContentType>(One(contentType)));
        }

        public void Save(IMediaType mediaType)
        {
            _store.Save((ContentTypeBase)mediaType, ContentTypeStore.MediaType);
            SavedMediaType?.Invoke(this, new SaveEventArgs<IMediaType>(One(mediaType)));
        }

        public void Delete(IMediaType mediaType)
        {
            _store.Delete((ContentTypeBase)mediaType);
            DeletedMediaType?.Invoke(this, new DeleteEventArgs<IMediaType>(One(mediaType)));
        }

        public void SaveContainer(EntityContainer container)
        {
            Store(container);
            var handler = container is MediaTypeContainer ? SavedMediaTypeContainer : SavedContentTypeContainer;
            handler?.Invoke(this, new SaveEventArgs<EntityContainer>(One(container)));
        }

        public void DeleteContainer(EntityContainer container)
        {
            Remove(container);
            var handler = container is MediaTypeContainer ? DeletedMediaTypeContainer : DeletedContentTypeContainer;
            handler?.Invoke(this, new DeleteEventArgs<EntityContainer>(One(container)));
        }
    }

    /// <summary>
    /// Data types live in the database (umbracoNode, cmsDataType, cmsDataTypePreValues), where the
    /// persistence provider writes them too; their containers in memory.
    /// </summary>
    public class DataTypeService : MemoryService
    {
        private static readonly Guid NodeObjectType = new Guid("30a2a501-1978-4ddb-a57b-f7efed43ba3c");
        private readonly Database _database;

        public DataTypeService(Database database)
        {
            _database = database;
        }

        public static event TypedEventHandler<DataTypeService, SaveEventArgs<IDataTypeDefinition>> Saved;
        public static event TypedEventHandler<DataTypeService, DeleteEventArgs<IDataTypeDefinition>> Deleted;
        public static event TypedEventHandler<DataTypeService, SaveEventArgs<EntityContainer>> SavedContainer;
        public static event TypedEventHandler<DataTypeService, DeleteEventArgs<EntityContainer>> DeletedContainer;

        public override IEnumerable<IEntity> GetAll()
        {
            var dataTypes = _database.Fetch<DataTypeDefinition>("SELECT n.id, n.uniqueID AS [Key], n.text AS Name, d.propertyEditorAlias AS PropertyEditorAlias, d.dbType AS DatabaseType FROM umbracoNode n INNER JOIN cmsDataType d ON d.nodeId = n.id");
            foreach (var dataType in dataTypes)
                dataType.Prevalues = _database.Fetch<string>("SELECT value FROM cmsDataTypePreValues WHERE datatypeNodeId = @0 ORDER BY sortorder", dataType.Id);
            return base.GetAll().Concat(dataTypes);
        }

        public void Save(IDataTypeDefinition dataType)
        {
            var definition = (DataTypeDefinition)dataType;
            int id;
            if (RootNode.Save(_database, dataType.Key, dataType.Name, NodeObjectType, out id))
                _database.Execute("INSERT INTO cmsDataType (nodeId, propertyEditorAlias, dbType) VALUES (@0, @1, @2)", id, dataType.PropertyEditorAlias, definition.DatabaseType ?? "Ntext");
            else
                _database.Execute("UPDATE cmsDataType SET propertyEditorAlias = @0, dbType = @1 WHERE nodeId = @2", dataType.PropertyEditorAlias, definition.DatabaseType ?? "Ntext", id);
            dataType.Id = id;
            _database.Execute("DELETE FROM cmsDataTypePreValues WHERE datatypeNodeId = @0", id);
            for (var i = 0; i < definition.Prevalues.Count; i++)
                _database.Execute("INSERT INTO cmsDataTypePreValues (datatypeNodeId, value, sortorder, alias) VALUES (@0, @1, @2, '')", id, definition.Prevalues[i], i);
            Saved?.Invoke(this, new SaveEventArgs<IDataTypeDefinition>(One(dataType)));
        }

        public void Delete(IDataTypeDefinition dataType)
        {
            var id = _database.ExecuteScalar<int>("SELECT id FROM umbracoNode WHERE uniqueID = @0", dataType.Key);
            _database.Execute("DELETE FROM cmsDataTypePreValues WHERE datatypeNodeId = @0", id);
            _database.Execute("DELETE FROM cmsDataType WHERE nodeId = @0", id);
            _database.Execute("DELETE FROM umbracoNode WHERE id = @0", id);
            Deleted?.Invoke(this, new DeleteEventArgs<IDataTypeDefinition>(One(dataType)));
        }

        public void SaveContainer(DataTypeContainer container)
        {
            Store(container);
            SavedContainer?.Invoke(this, new SaveEventArgs<EntityContainer>(One(container)));
        }

        public void DeleteContainer(DataTypeContainer container)
        {
            Remove(container);
            DeletedContainer?.Invoke(this, new DeleteEventArgs<EntityContainer>(One(container)));
        }
    }

    /// <summary>
    /// Dictionary items live in the database (cmsDictionary), where the persistence provider
    /// reads them; languages in memory.
    /// </summary>
    public class LocalizationService : MemoryService
    {
        private static readonly Guid DictionaryRoot = new Guid("41c7638d-f529-4bff-853e-59a0c2fb1bde");
        private readonly Database _database;

        public LocalizationService(Database database)
        {
            _database = database;
        }
        public static event TypedEventHandler<LocalizationService, SaveEventArgs<IDictionaryItem>> SavedDictionaryItem;
        public static event TypedEventHandler<LocalizationService, DeleteEventArgs<IDictionaryItem>> DeletedDictionaryItem;
        public static event TypedEventHandler<LocalizationService, SaveEventArgs<ILanguage>> SavedLanguage;
        public static event TypedEventHandler<LocalizationService, DeleteEventArgs<ILanguage>> DeletedLanguage;

        public override IEnumerable<IEntity> GetAll()
        {
            return base.GetAll().Concat(_database.Fetch<DictionaryItem>("SELECT id AS [Key], [key] AS ItemKey, parent AS ParentId FROM cmsDictionary"));
        }

        public void Save(IDictionaryItem item)
        {
            var parent = ((DictionaryItem)item).ParentId ?? DictionaryRoot;
            if (_database.ExecuteScalar<int>("SELECT COUNT(*) FROM cmsDictionary WHERE id = @0", item.Key) == 0)
                _database.Execute("INSERT INTO cmsDictionary (id, parent, [key]) VALUES (@0, @1, @2)", item.Key, parent, item.ItemKey);
            else
                _database.Execute("UPDATE cmsDictionary SET parent = @0, [key] = @1 WHERE id = @2", parent, item.ItemKey, item.Key);
            SavedDictionaryItem?.Invoke(this, new SaveEventArgs<IDictionaryItem>(One(item)));
        }

        public void Delete(IDictionaryItem item)
        {
            _database.Execute("DELETE FROM cmsLanguageText WHERE UniqueId = @0", item.Key);
            _database.Execute("DELETE FROM cmsDictionary WHERE id = @0", item.Key);
            DeletedDictionaryItem?.Invoke(this, new DeleteEventArgs<IDictionaryItem>(One(item)));
        }

        public void Save(ILanguage language)
        {
            Store(language);
            SavedLanguage?.Invoke(this, new SaveEventArgs<ILanguage>(One(language)));
        }

        public void Delete(ILanguage language)
        {
            Remove(language);
            DeletedLanguage?.Invoke(this, new DeleteEventArgs<ILanguage>(One(language)));
        }
    }

    public class FileService : MemoryService
    {
        public static event TypedEventHandler<FileService, SaveEventArgs<ITemplate>> SavedTemplate;
        public static event TypedEventHandler<FileService, DeleteEventArgs<ITemplate>> DeletedTemplate;
        public static event TypedEventHandler<FileService, SaveEventArgs<Script>> SavedScript;
        public static event TypedEventHandler<FileService, DeleteEventArgs<Script>> DeletedScript;
        public static event TypedEventHandler<FileService, SaveEventArgs<Stylesheet>> SavedStylesheet;
        public static event TypedEventHandler<FileService, DeleteEventArgs<Stylesheet>> DeletedStylesheet;
        public static event TypedEventHandler<FileService, NewEventArgs<IPartialView>> CreatedPartialView;
        public static event TypedEventHandler<FileService, SaveEventArgs<IPartialView>> SavedPartialView;
        public static event TypedEventHandler<FileService, DeleteEventArgs<IPartialView>> DeletedPartialView;

        public void Save(ITemplate template)
        {
            Store(template);
            SavedTemplate?.Invoke(this, new SaveEventArgs<ITemplate>(One(template)));
        }

        public void Delete(ITemplate template)
        {
            Remove(template);
            DeletedTemplate?.Invoke(this, new DeleteEventArgs<ITemplate>(One(template)));
        }

        public void Save(Script script)
        {
            Store(script);
            SavedScript?.Invoke(this, new SaveEventArgs<Script>(One(script)));
        }

        public void Delete(Script script)
        {
            Remove(script);
            DeletedScript?.Invoke(this, new DeleteEventArgs<Script>(One(script)));
        }

        public void Save(Stylesheet stylesheet)
        {
            Store(stylesheet);
            SavedStylesheet?.Invoke(this, new SaveEventArgs<Stylesheet>(One(stylesheet)));
        }

        public void Delete(Stylesheet stylesheet)
        {
            Remove(stylesheet);
            DeletedStylesheet?.Invoke(this, new DeleteEventArgs<Stylesheet>(One(stylesheet)));
        }

        /// <summary>
        /// A partial view seen for the first time raises CreatedPartialView, a known one SavedPartialView.
        /// </summary>
        public void Save(IPartialView partialView)
        {
            var isNew = GetAll().All(x => x.Key != partialView.Key);
            Store(partialView);
            if (isNew)
                CreatedPartialView?.Invoke(this, new NewEventArgs<IPartialView>(partialView));
            else
                SavedPartialView?.Invoke(this, new SaveEventArgs<IPartialView>(One(partialView)));
        }

        public void Delete(IPartialView partialView)
        {
            Remove(partialView);
            DeletedPartialView?.Invoke(this, new DeleteEventArgs<IPartialView>(One(partialView)));
        }
    }

    public class MacroService : MemoryService
    {
        public static event TypedEventHandler<MacroService, SaveEventArgs<IMacro>> Saved;
        public static event TypedEventHandler<MacroService, DeleteEventArgs<IMacro>> Deleted;

        public void Save(IMacro macro)
        {
            Store(macro);
            Saved?.Invoke(this, new SaveEventArgs<IMacro>(One(macro)));
        }

        public void Delete(IMacro macro)
        {
            Remove(macro);
            Deleted?.Invoke(this, new DeleteEventArgs<IMacro>(One(macro)));
        }
    }

    public class RelationService : MemoryService
    {
        public static event TypedEventHandler<RelationService, SaveEventArgs<IRelationType>> SavedRelationType;
        public static event TypedEventHandler<RelationService, DeleteEventArgs<IRelationType>> DeletedRelationType;

        public void Save(IRelationType relationType)
        {
            Store(relationType);
            SavedRelationType?.Invoke(this, new SaveEventArgs<IRelationType>(One(relationType)));
        }

        public void Delete(IRelationType relationType)
        {
            Remove(relationType);
            DeletedRelationType?.Invoke(this, new DeleteEventArgs<IRelationType>(One(relationType)));
        }
    }

    /// <summary>
    /// Member types live in the database.
    /// </summary>
    public class MemberTypeService : MemoryService
    {
        private readonly ContentTypeStore _store;

        public MemberTypeService(Database database)
        {
            _store = new ContentTypeStore(database);
        }

        public static event TypedEventHandler<MemberTypeService, SaveEventArgs<IMemberType>> Saved;
        public static event TypedEventHandler<MemberTypeService, DeleteEventArgs<IMemberType>> Deleted;

        public override IEnumerable<IEntity> GetAll()
        {
            return _store.GetAll<MemberType>(ContentTypeStore.MemberType);
        }

        public void Save(IMemberType memberType)
        {
            _store.Save((ContentTypeBase)memberType, ContentTypeStore.MemberType);
            Saved?.Invoke(this, new SaveEventArgs<IMemberType>(One(memberType)));
        }

        public void Delete(IMemberType memberType)
        {
            _store.Delete((ContentTypeBase)memberType);
            Deleted?.Invoke(this, new DeleteEventArgs<IMemberType>(One(memberType)));
        }
    }

    public class MemberGroupService : MemoryService
    {
        public static event TypedEventHandler<MemberGroupService, SaveEventArgs<IMemberGroup>> Saved;
        public static event TypedEventHandler<MemberGroupService, DeleteEventArgs<IMemberGroup>> Deleted;

        public void Save(IMemberGroup memberGroup)
        {
            Store(memberGroup);
            Saved?.Invoke(this, new SaveEventArgs<IMemberGroup>(One(memberGroup)));
        }

        public void Delete(IMemberGroup memberGroup)
        {
            Remove(memberGroup);
            Deleted?.Invoke(this, new DeleteEventArgs<IMemberGroup>(One(memberGroup)));
        }
    }
}
