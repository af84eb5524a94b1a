// Stand-in for the CMS host: document, media and member types are kept in the database
// (umbracoNode, cmsContentType, cmsPropertyType), where the persistence provider reads them.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;

namespace Umbraco.Core.Services
{
    internal class ContentTypeStore
    {
        public static readonly Guid DocumentType = new Guid("a2cb7800-f571-4787-9638-bc48539a0efb");
        public static readonly Guid MediaType = new Guid("4ea4382b-2f5a-4c2b-9587-ae9b3cf3602e");
        public static readonly Guid MemberType = new Guid("9b5416fb-e72f-45a9-a07b-5a9a2709ce43");

        private readonly Database _database;

        public ContentTypeStore(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// The content types of the node object type, with their property types in their order.
        /// </summary>
        public List<T> GetAll<T>(Guid nodeObjectType) where T : ContentTypeBase, new()
        {
            var contentTypes = _database.Fetch<T>("SELECT n.id, n.uniqueID AS [Key], n.text AS Name, c.alias, c.icon, c.thumbnail, c.description, c.isContainer, c.allowAtRoot FROM umbracoNode n INNER JOIN cmsContentType c ON c.nodeId = n.id WHERE n.nodeObjectType = @0 ORDER BY n.id", nodeObjectType);
            foreach (var contentType in contentTypes)
                contentType.PropertyTypes = _database.Fetch<PropertyType>("SELECT p.UniqueID AS [Key], p.Alias, p.Name, p.Description, p.mandatory, p.sortOrder, d.uniqueID AS DataTypeDefinitionKey FROM cmsPropertyType p LEFT JOIN umbracoNode d ON d.id = p.dataTypeId AND p.dataTypeId > 0 WHERE p.contentTypeId = @0 ORDER BY p.sortOrder", contentType.Id);
            return contentTypes;
        }

        public void Save(ContentTypeBase contentType, Guid nodeObjectType)
        {
            int id;
            if (RootNode.Save(_database, contentType.Key, contentType.Name, nodeObjectType, out id))
            {
                _database.Execute("INSERT INTO cmsContentType (nodeId, alias, icon, thumbnail, description, isContainer, allowAtRoot) VALUES (@0, @1, @2, @3, @4, @5, @6)",
                    id, contentType.Alias, contentType.Icon, contentType.Thumbnail ?? "folder.png", contentType.Description, contentType.IsContainer, contentType.AllowAtRoot);
            }
            else
            {
                _database.Execute("UPDATE cmsContentType SET alias = @0, icon = @1, thumbnail = @2, description = @3, isContainer = @4, allowAtRoot = @5 WHERE nodeId = @6",
                    contentType.Alias, contentType.Icon, contentType.Thumbnail ?? "folder.png", contentType.Description, contentType.IsContainer, contentType.AllowAtRoot, id);
            }
            contentType.Id = id;

            var sortOrder = 0;
            foreach (var property in contentType.PropertyTypes)
            {
                var propertyId = _database.ExecuteScalar<int>("SELECT id FROM cmsPropertyType WHERE contentTypeId = @0 AND Alias = @1", id, property.Alias);
                var dataTypeId = _database.ExecuteScalar<int?>("SELECT id FROM umbracoNode WHERE uniqueID = @0", property.DataTypeDefinitionKey) ?? -1;
                if (propertyId == 0)
                    _database.Execute("INSERT INTO cmsPropertyType (dataTypeId, contentTypeId, Alias, Name, sortOrder, mandatory, Description, UniqueID) VALUES (@7, @0, @1, @2, @3, @4, @5, @6)",
                        id, property.Alias, property.Name, sortOrder, property.Mandatory, property.Description, property.Key, dataTypeId);
                else
                    _database.Execute("UPDATE cmsPropertyType SET Name = @0, sortOrder = @1, mandatory = @2, Description = @3, UniqueID = @4, dataTypeId = @6 WHERE id = @5",
                        property.Name, sortOrder, property.Mandatory, property.Description, property.Key, propertyId, dataTypeId);
                sortOrder++;
            }
            var aliases = contentType.PropertyTypes.Select(p => p.Alias).ToList();
            foreach (var alias in _database.Fetch<string>("SELECT Alias FROM cmsPropertyType WHERE contentTypeId = @0", id).Where(a => !aliases.Contains(a)))
                _database.Execute("DELETE FROM cmsPropertyType WHERE contentTypeId = @0 AND Alias = @1", id, alias);
        }

        /// <summary>
        /// Documents and media of the type stay in umbracoNode here. Umbraco's content type and
        /// media type services first delete the items of a type, then delete the type.
        /// </summary>
        public void Delete(ContentTypeBase contentType)
        {
            var id = _database.ExecuteScalar<int>("SELECT id FROM umbracoNode WHERE uniqueID = @0", contentType.Key);
            _database.Execute("DELETE FROM cmsPropertyType WHERE contentTypeId = @0", id);
            _database.Execute("DELETE FROM cmsContentType WHERE nodeId = @0", id);
            _database.Execute("DELETE FROM umbracoNode WHERE id = @0", id);
        }
    }
}
