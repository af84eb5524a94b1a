// Stand-in for the CMS host: document, media and member types are kept in the database as well
// (umbracoNode, cmsContentType, cmsPropertyType), where the persistence provider reads them.
using System;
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
                if (propertyId == 0)
                    _database.Execute("INSERT INTO cmsPropertyType (dataTypeId, contentTypeId, Alias, Name, sortOrder, mandatory, Description, UniqueID) VALUES (-1, @0, @1, @2, @3, @4, @5, @6)",
                        id, property.Alias, property.Name, sortOrder, property.Mandatory, property.Description, property.Key);
                else
                    _database.Execute("UPDATE cmsPropertyType SET Name = @0, sortOrder = @1, mandatory = @2, Description = @3, UniqueID = @4 WHERE id = @5",
                        property.Name, sortOrder, property.Mandatory, property.Description, property.Key, propertyId);
                sortOrder++;
            }
            var aliases = contentType.PropertyTypes.Select(p => p.Alias).ToList();
            foreach (var alias in _database.Fetch<string>("SELECT Alias FROM cmsPropertyType WHERE contentTypeId = @0", id).Where(a => !aliases.Contains(a)))
                _database.Execute("DELETE FROM cmsPropertyType WHERE contentTypeId = @0 AND Alias = @1", id, alias);
        }

        public void Delete(ContentTypeBase contentType)
        {
            var id = _database.ExecuteScalar<int>("SELECT id FROM umbracoNode WHERE uniqueID = @0", contentType.Key);
            _database.Execute("DELETE FROM cmsPropertyType WHERE contentTypeId = @0", id);
            _database.Execute("DELETE FROM cmsContentType WHERE nodeId = @0", id);
            _database.Execute("DELETE FROM umbracoNode WHERE id = @0", id);
        }
    }
}
