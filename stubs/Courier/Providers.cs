// Stand-in for the deployment engine: one item provider per item type. A provider lists,
// packages and extracts through the persistence provider's ItemCrud for its item type where that
// crud implements the operation, otherwise through the host's services, mapping a host entity to
// its item (and back) by the member names they share.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Models.EntityBase;
using Umbraco.Core.Services;
using Umbraco.Courier.Core.Logging;
using Umbraco.Courier.Persistence.ProviderModel;
using Umbraco.Courier.ItemProviders;
using Models = Umbraco.Core.Models;
using Media = Umbraco.Courier.ItemProviders.Media;

namespace Umbraco.Courier.Core
{
    public class ItemProvider
    {
        public ItemProvider(Guid id, string name, string extractionDirectory, Type itemType, Type hostType, string idMember)
        {
            Id = id;
            Name = name;
            ExtractionDirectory = extractionDirectory;
            ItemType = itemType;
            HostType = hostType;
            IdMember = idMember;
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string ExtractionDirectory { get; private set; }
        public Type ItemType { get; private set; }

        /// <summary>
        /// The host's entity type behind the items, and the member of it that is the item's id.
        /// </summary>
        public Type HostType { get; private set; }
        public string IdMember { get; private set; }

        public IEnumerable<SystemItem> AvailableSystemItems()
        {
            return AvailableSystemItems(null);
        }

        public IEnumerable<SystemItem> AvailableSystemItems(ItemIdentifier parent)
        {
            var crud = Crud("AvailableItems");
            if (crud != null)
                return (IEnumerable<SystemItem>)CallGeneric(crud, "AvailableItems", parent);
            if (ItemType == typeof(Document) || ItemType == typeof(Media))
                return Nodes(parent);
            if (HostType == null || parent != null)
                return new SystemItem[0];
            return Services.SchemaEntities.Where(e => HostType.IsInstanceOfType(e))
                .Select(e => new SystemItem { ItemId = new ItemIdentifier(IdOf(e), Id), Name = NameOf(e) })
                .ToList();
        }

        public Item Package(ItemIdentifier itemId)
        {
            var crud = Crud("RetrieveItem");
            if (crud != null)
                return Stamp((Item)CallGeneric(crud, "RetrieveItem", itemId), itemId);

            if (ItemType == typeof(ContentPropertyData))
                return new ContentPropertyData { ItemId = itemId, Name = itemId.Id };

            var entity = FindEntity(itemId.Id);
            if (entity == null)
                return null;
            var item = (Item)Activator.CreateInstance(ItemType);
            EntityMapper.ToItem(entity, item);
            item.Name = NameOf(entity);
            var content = entity as Models.IContentBase;
            if (content != null)
            {
                var propertiesProvider = ItemType == typeof(Document) ? ItemProviderIds.propertyDataItemProviderGuid : ItemProviderIds.mediapropertyDataItemProviderGuid;
                item.Dependencies.Add(new Dependency { ItemId = new ItemIdentifier(itemId.Id, propertiesProvider), Name = item.Name, IsChild = true });
            }
            var path = EntityMapper.Value(entity, "VirtualPath") as string;
            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(Context.Current.MapPath(path)))
                item.Resources.Add(new Resource { Name = System.IO.Path.GetFileName(path), PackageFromPath = path, ExtractToPath = path });
            return Stamp(item, itemId);
        }

        /// <summary>
        /// Writes the item into the site.
        /// </summary>
        public void Extract(Item item)
        {
            var crud = Crud("PersistItem");
            if (crud != null)
            {
                CallGeneric(crud, "PersistItem", item);
                return;
            }
            if (HostType == null)
            {
                CourierLogHelper.Debug<ItemProvider>(Name + " keeps no data in the site: " + item.ItemId);
                return;
            }
            var entity = FindEntity(item.ItemId.Id) ?? (IEntity)Activator.CreateInstance(ConcreteHostType(item));
            EntityMapper.ToEntity(item, entity);
            Services.Save(entity);
        }

        /// <summary>
        /// A file under Views is a partial view, any other a script.
        /// </summary>
        private Type ConcreteHostType(Item item)
        {
            if (!HostType.IsAbstract)
                return HostType;
            var path = Convert.ToString(EntityMapper.Value(item, "VirtualPath"));
            return path.IndexOf("views", StringComparison.OrdinalIgnoreCase) >= 0 ? typeof(Models.PartialView) : typeof(Models.Script);
        }

        private static ServiceContext Services
        {
            get { return ApplicationContext.EnsureContext().Services; }
        }

        private static Item Stamp(Item item, ItemIdentifier itemId)
        {
            if (item != null && item.ItemId == null)
                item.ItemId = itemId;
            return item;
        }

        private ItemCrud Crud(string operation)
        {
            var persistence = ItemPersistenceProviderCollection.Instance.Default;
            var crud = persistence == null ? null : persistence.GetCrudForType(ItemType);
            return crud != null && crud.Implements(operation) ? crud : null;
        }

        private object CallGeneric(ItemCrud crud, string method, object argument)
        {
            try
            {
                return crud.GetType().GetMethod(method).MakeGenericMethod(ItemType).Invoke(crud, new[] { argument });
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        private IEnumerable<SystemItem> Nodes(ItemIdentifier parent)
        {
            var database = ApplicationContext.EnsureContext().DatabaseContext.Database;
            var objectType = ItemType == typeof(Document) ? NodeObjectTypes.Document : NodeObjectTypes.Media;
            var parentId = parent == null ? -1 : database.ExecuteScalar<int>("SELECT id FROM umbracoNode WHERE uniqueID = @0", parent.Id);
            return database.Fetch<UmbracoEntity>("SELECT id, uniqueID AS [Key], text AS Name, sortOrder FROM umbracoNode WHERE parentID = @0 AND nodeObjectType = @1 ORDER BY sortOrder", parentId, objectType)
                .Select(n => new SystemItem
                {
                    ItemId = new ItemIdentifier(n.Key.ToString(), Id),
                    Name = n.Name,
                    SortOrder = n.SortOrder,
                    HasChildren = database.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoNode WHERE parentID = @0", n.Id) > 0
                }).ToList();
        }

        private IEntity FindEntity(string id)
        {
            if (HostType == typeof(Content) || HostType == typeof(Umbraco.Core.Services.Media))
            {
                Guid key;
                if (!Guid.TryParse(id, out key))
                    return null;
                return HostType == typeof(Content) ? (IEntity)Services.ContentService.GetByKey(key) : Services.MediaService.GetByKey(key);
            }
            if (HostType == null)
                return null;
            var entities = Services.SchemaEntities.Where(e => HostType.IsInstanceOfType(e)).ToList();
            return entities.FirstOrDefault(e => string.Equals(IdOf(e), id, StringComparison.OrdinalIgnoreCase))
                   ?? entities.FirstOrDefault(e => string.Equals(e.Key.ToString(), id, StringComparison.OrdinalIgnoreCase));
        }

        private string IdOf(IEntity entity)
        {
            return Convert.ToString(EntityMapper.Value(entity, IdMember));
        }

        private static string NameOf(IEntity entity)
        {
            return Convert.ToString(EntityMapper.Value(entity, "Name") ?? EntityMapper.Value(entity, "ItemKey") ?? EntityMapper.Value(entity, "IsoCode"));
        }
    }

    /// <summary>
    /// Copies members of the same name between a host entity and an item; the entity's Key is the
    /// item's UniqueId, a content type's PropertyTypes its Properties.
    /// </summary>
    internal static class EntityMapper
    {
        public static object Value(object owner, string member)
        {
            var property = owner.GetType().GetProperty(member);
            return property == null ? null : property.GetValue(owner);
        }

        public static void ToItem(IEntity entity, Item item)
        {
            CopySimple(entity, item);
            SetIfPresent(item, "UniqueId", entity.Key);
            SetIfPresent(item, "UniqueID", entity.Key);
            var contentType = entity as Models.ContentTypeBase;
            var itemType = item as ContentTypeBase;
            if (contentType != null && itemType != null)
            {
                itemType.Properties = contentType.PropertyTypes.Select(p =>
                {
                    var property = new ContentTypeProperty { UniqueId = p.Key, DataTypeDefinitionId = p.DataTypeDefinitionKey };
                    CopySimple(p, property);
                    return property;
                }).ToList();
            }
            var definition = entity as Models.DataTypeDefinition;
            var dataType = item as DataType;
            if (definition != null && dataType != null)
            {
                dataType.DataBaseDataType = definition.DatabaseType;
                dataType.Prevalues = definition.Prevalues.Select((v, i) => new DataTypePrevalue { Value = v, SortOrder = i, Alias = string.Empty }).ToList();
            }
            var node = entity as UmbracoEntity;
            var contentItem = item as ContentItem;
            if (node != null && contentItem != null && node.ParentId > 0)
                contentItem.ParentUniqueId = ApplicationContext.Current.DatabaseContext.Database.ExecuteScalar<Guid>("SELECT uniqueID FROM umbracoNode WHERE id = @0", node.ParentId);
        }

        public static void ToEntity(Item item, IEntity entity)
        {
            CopySimple(item, entity);
            var key = Value(item, "UniqueId") ?? Value(item, "UniqueID");
            if (key is Guid && (Guid)key != Guid.Empty)
                entity.Key = (Guid)key;
            var contentType = entity as Models.ContentTypeBase;
            var itemType = item as ContentTypeBase;
            if (contentType != null && itemType != null)
            {
                contentType.PropertyTypes = itemType.Properties.Select(p =>
                {
                    var property = new Models.PropertyType { Key = p.UniqueId, DataTypeDefinitionKey = p.DataTypeDefinitionId };
                    CopySimple(p, property);
                    return property;
                }).ToList();
            }
            var definition = entity as Models.DataTypeDefinition;
            var dataType = item as DataType;
            if (definition != null && dataType != null)
            {
                definition.DatabaseType = dataType.DataBaseDataType;
                definition.Prevalues = dataType.Prevalues.OrderBy(p => p.SortOrder).Select(p => p.Value).ToList();
            }
            var node = entity as UmbracoEntity;
            var contentItem = item as ContentItem;
            if (node != null && contentItem != null)
            {
                var parentId = contentItem.ParentUniqueId == Guid.Empty ? 0 : ApplicationContext.Current.DatabaseContext.Database.ExecuteScalar<int>("SELECT id FROM umbracoNode WHERE uniqueID = @0", contentItem.ParentUniqueId);
                node.ParentId = parentId == 0 ? -1 : parentId;
            }
        }

        private static void SetIfPresent(object target, string member, object value)
        {
            var property = target.GetType().GetProperty(member);
            if (property != null && property.CanWrite && property.PropertyType.IsInstanceOfType(value))
                property.SetValue(target, value);
        }

        private static void CopySimple(object from, object to)
        {
            foreach (var target in to.GetType().GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                var source = from.GetType().GetProperty(target.Name);
                if (source == null || !source.CanRead || target.Name == "Id" || target.Name == "ItemId")
                    continue;
                var type = source.PropertyType;
                var simple = type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime);
                if (simple && target.PropertyType == type)
                    target.SetValue(to, source.GetValue(from));
            }
        }
    }
}

namespace Umbraco.Courier.Core.ProviderModel
{
    /// <summary>
    /// The item providers, in the order that an extraction writes them (schema before content).
    /// </summary>
    public class ItemProviderCollection
    {
        private static readonly ItemProviderCollection Singleton = new ItemProviderCollection();
        private readonly List<ItemProvider> _providers;

        private ItemProviderCollection()
        {
            _providers = new List<ItemProvider>
            {
                new ItemProvider(ItemProviderIds.languageItemProviderGuid, "Languages", "languages", typeof(Language), typeof(Models.Language), "IsoCode"),
                new ItemProvider(ItemProviderIds.dictionaryItemProviderGuid, "Dictionary items", "dictionaryitems", typeof(DictionaryItem), typeof(Models.DictionaryItem), "ItemKey"),
                new ItemProvider(ItemProviderIds.dataTypeContainerItemProviderGuid, "Data type containers", "datatypecontainers", typeof(DataTypeContainer), typeof(Models.DataTypeContainer), "Key"),
                new ItemProvider(ItemProviderIds.dataTypeItemProviderGuid, "Data types", "datatypes", typeof(DataType), typeof(Models.DataTypeDefinition), "Key"),
                new ItemProvider(ItemProviderIds.dataTypePrevalueItemProviderGuid, "Data type prevalues", "datatypeprevalues", typeof(Item), null, "Key"),
                new ItemProvider(ItemProviderIds.templateItemProviderGuid, "Templates", "templates", typeof(Template), typeof(Models.Template), "Alias"),
                new ItemProvider(ItemProviderIds.stylesheetItemProviderGuid, "Stylesheets", "stylesheets", typeof(Stylesheet), typeof(Models.Stylesheet), "VirtualPath"),
                new ItemProvider(ItemProviderIds.stylesheetPropertyItemProviderGuid, "Stylesheet properties", "stylesheetproperties", typeof(StylesheetProperty), typeof(Models.StylesheetProperty), "Key"),
                new ItemProvider(ItemProviderIds.FileItemProviderGuid, "Files", "files", typeof(File), typeof(Models.File), "VirtualPath"),
                new ItemProvider(ItemProviderIds.macroItemProviderGuid, "Macros", "macros", typeof(Macro), typeof(Models.Macro), "Key"),
                new ItemProvider(ItemProviderIds.documentTypeContainerItemProviderGuid, "Document type containers", "documenttypecontainers", typeof(DocumentTypeContainer), typeof(Models.ContentTypeContainer), "Key"),
                new ItemProvider(ItemProviderIds.documentTypeItemProviderGuid, "Document types", "documenttypes", typeof(DocumentType), typeof(Models.ContentType), "Key"),
                new ItemProvider(ItemProviderIds.mediaTypeContainerItemProviderGuid, "Media type containers", "mediatypecontainers", typeof(MediaTypeContainer), typeof(Models.MediaTypeContainer), "Key"),
                new ItemProvider(ItemProviderIds.mediaTypeItemProviderGuid, "Media types", "mediatypes", typeof(MediaType), typeof(Models.MediaType), "Key"),
                new ItemProvider(ItemProviderIds.memberTypeItemProviderGuid, "Member types", "membertypes", typeof(MemberType), typeof(Models.MemberType), "Key"),
                new ItemProvider(ItemProviderIds.memberGroupItemProviderGuid, "Member groups", "membergroups", typeof(MemberGroup), typeof(Models.MemberGroup), "Key"),
                new ItemProvider(ItemProviderIds.relationTypeItemProviderGuid, "Relation types", "relationtypes", typeof(RelationType), typeof(Models.RelationType), "Key"),
                new ItemProvider(ItemProviderIds.documentItemProviderGuid, "Documents", "documents", typeof(Document), typeof(Content), "Key"),
                new ItemProvider(ItemProviderIds.propertyDataItemProviderGuid, "Document properties", "properties", typeof(ContentPropertyData), null, "Key"),
                new ItemProvider(ItemProviderIds.mediaItemProviderGuid, "Media", "media", typeof(Media), typeof(Umbraco.Core.Services.Media), "Key"),
                new ItemProvider(ItemProviderIds.mediapropertyDataItemProviderGuid, "Media properties", "mediaproperties", typeof(ContentPropertyData), null, "Key"),
                new ItemProvider(ItemProviderIds.tagRelationsProviderGuid, "Tag relations", "tagrelations", typeof(Item), null, "Key"),
                new ItemProvider(ItemProviderIds.accessItemProviderGuid, "Public access", "access", typeof(Item), null, "Key"),
                new ItemProvider(ItemProviderIds.redirectUrlItemProviderGuid, "Redirect urls", "redirecturls", typeof(Item), null, "Key"),
                new ItemProvider(ItemProviderIds.VersionItemProviderGuid, "Versions", "versions", typeof(Item), null, "Key"),
                new ItemProvider(ItemProviderIds.DataIntegrityProviderGuid, "Data integrity", "dataintegrity", typeof(Item), null, "Key")
            };
        }

        public static ItemProviderCollection Instance
        {
            get { return Singleton; }
        }

        public IEnumerable<ItemProvider> GetProvidersByIndex()
        {
            return _providers;
        }

        public List<ItemProvider> GetProviders(ExecutionContext context)
        {
            return _providers.ToList();
        }

        public ItemProvider GetProvider(Guid id, ExecutionContext context)
        {
            return _providers.FirstOrDefault(p => p.Id == id);
        }

        public ItemProvider GetProviderByDirectory(string directory)
        {
            return _providers.FirstOrDefault(p => string.Equals(p.ExtractionDirectory, directory, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A handler of an event that an extraction queues by alias.
    /// </summary>
    public abstract class ItemEventProvider
    {
        public abstract string Alias { get; }

        public abstract void Execute(ItemIdentifier itemId, SerializableDictionary<string, string> parameters);
    }
}
