// Stand-in for the CMS host: content, media, entities and users live in the database
// (umbracoNode, umbracoUser), where the project's own SQL reads and writes them too.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models;
using Umbraco.Core.Models.EntityBase;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Persistence;

namespace Umbraco.Core.Services
{
    public interface IContentService
    {
        IEnumerable<IContent> GetByIds(IEnumerable<int> ids);
        void Delete(IContent content, int userId);
    }

    public interface IMediaService
    {
        IEnumerable<IMedia> GetByIds(IEnumerable<int> ids);
        void Delete(IMedia media, int userId);
    }

    public class UmbracoEntity : Entity, IContentBase
    {
        public int ParentId { get; set; }
        public int Level { get; set; }
        public string Path { get; set; }
        public int SortOrder { get; set; }
        public bool Trashed { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class Content : UmbracoEntity, IContent
    {
        public IEnumerable<IContent> Children()
        {
            return ApplicationContext.Current.Services.ContentService.GetChildren(Id);
        }
    }

    public class Media : UmbracoEntity, IMedia
    {
        public IEnumerable<IMedia> Children()
        {
            return ApplicationContext.Current.Services.MediaService.GetChildren(Id);
        }
    }

    /// <summary>
    /// The rows of umbracoNode of one node object type.
    /// </summary>
    public abstract class NodeService<T> where T : UmbracoEntity, new()
    {
        private const string Columns = "SELECT id, uniqueID AS [Key], text AS Name, parentID AS ParentId, level, path, sortOrder, trashed, createDate FROM umbracoNode ";
        private readonly Database _database;
        private readonly Guid _nodeObjectType;

        protected NodeService(Database database, Guid nodeObjectType)
        {
            _database = database;
            _nodeObjectType = nodeObjectType;
        }

        public T GetById(int id)
        {
            return _database.Fetch<T>(Columns + "WHERE id = @0 AND nodeObjectType = @1", id, _nodeObjectType).FirstOrDefault();
        }

        public T GetByKey(Guid key)
        {
            return _database.Fetch<T>(Columns + "WHERE uniqueID = @0 AND nodeObjectType = @1", key, _nodeObjectType).FirstOrDefault();
        }

        public IEnumerable<T> GetByIdList(IEnumerable<int> ids)
        {
            var list = ids.ToList();
            return list.Count == 0 ? new List<T>() : _database.Fetch<T>(Columns + "WHERE id IN (@ids) AND nodeObjectType = @type", new { ids = list, type = _nodeObjectType });
        }

        public IEnumerable<T> GetChildren(int parentId)
        {
            return _database.Fetch<T>(Columns + "WHERE parentID = @0 AND nodeObjectType = @1 ORDER BY sortOrder", parentId, _nodeObjectType);
        }

        public IEnumerable<T> GetRootItems()
        {
            return GetChildren(-1);
        }

        /// <summary>
        /// Inserts the node under its parent (-1 for the root), or updates its name and sort order.
        /// </summary>
        public void Save(T item)
        {
            if (item.Id == 0)
                item.Id = _database.ExecuteScalar<int>("SELECT id FROM umbracoNode WHERE uniqueID = @0", item.Key);
            if (item.Id != 0)
            {
                _database.Execute("UPDATE umbracoNode SET text = @0, sortOrder = @1, trashed = @2 WHERE id = @3", item.Name, item.SortOrder, item.Trashed, item.Id);
                return;
            }
            if (item.ParentId == 0)
                item.ParentId = -1;
            var parentPath = item.ParentId == -1 ? "-1" : _database.ExecuteScalar<string>("SELECT path FROM umbracoNode WHERE id = @0", item.ParentId);
            item.Level = parentPath.Split(',').Length;
            item.CreateDate = DateTime.Now;
            _database.Execute("INSERT INTO umbracoNode (trashed, parentID, nodeUser, level, path, sortOrder, uniqueID, text, nodeObjectType, createDate) VALUES (0, @0, 0, @1, @2, @3, @4, @5, @6, @7)",
                item.ParentId, item.Level, parentPath, item.SortOrder, item.Key, item.Name, _nodeObjectType, item.CreateDate);
            item.Id = _database.ExecuteScalar<int>("SELECT id FROM umbracoNode WHERE uniqueID = @0", item.Key);
            item.Path = parentPath + "," + item.Id;
            _database.Execute("UPDATE umbracoNode SET path = @0 WHERE id = @1", item.Path, item.Id);
        }

        /// <summary>
        /// Deletes the node and everything below it.
        /// </summary>
        public void Delete(T item)
        {
            foreach (var child in GetChildren(item.Id))
                Delete(child);
            _database.Execute("DELETE FROM umbracoNode WHERE id = @0", item.Id);
        }
    }

    public class ContentService : NodeService<Content>, IContentService
    {
        public static readonly Guid NodeObjectType = new Guid("c66ba18e-eaf3-4cff-8a22-41b16d66a972");

        public ContentService(Database database) : base(database, NodeObjectType)
        {
        }

        public IEnumerable<IContent> GetByIds(IEnumerable<int> ids)
        {
            return GetByIdList(ids);
        }

        /// <summary>
        /// userId is ignored and no event is raised. Umbraco's ContentService.Delete records the
        /// user in its audit trail and raises Deleting and Deleted.
        /// </summary>
        public void Delete(IContent content, int userId)
        {
            Delete((Content)content);
        }
    }

    public class MediaService : NodeService<Media>, IMediaService
    {
        public static readonly Guid NodeObjectType = new Guid("b796f64c-1f99-4ffb-b886-4bf4bc011a9c");

        public MediaService(Database database) : base(database, NodeObjectType)
        {
        }

        public IEnumerable<IMedia> GetByIds(IEnumerable<int> ids)
        {
            return GetByIdList(ids);
        }

        /// <summary>
        /// userId is ignored and no event is raised. Umbraco's MediaService.Delete records the user
        /// in its audit trail and raises Deleting and Deleted.
        /// </summary>
        public void Delete(IMedia media, int userId)
        {
            Delete((Media)media);
        }
    }

    public class EntityService
    {
        private readonly Database _database;

        public EntityService(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// Any node by its id, whatever its type; null when there is none.
        /// </summary>
        public IUmbracoEntity Get(int id, bool loadBaseType)
        {
            return _database.Fetch<UmbracoEntity>("SELECT id, uniqueID AS [Key], text AS Name, parentID AS ParentId, level, path, sortOrder FROM umbracoNode WHERE id = @0", id).FirstOrDefault();
        }
    }

    public class UserService
    {
        private readonly Database _database;

        public UserService(Database database)
        {
            _database = database;
        }

        public IUser GetByUsername(string username)
        {
            var user = _database.Fetch<User>("SELECT id, userName AS Name, userEmail AS Email, userLogin AS Username, userPassword AS RawPasswordValue FROM umbracoUser WHERE userLogin = @0 AND userDisabled = 0", username).FirstOrDefault();
            if (user == null)
                return null;
            user.UserType = _database.Fetch<UserType>("SELECT t.id, t.userTypeAlias AS Alias FROM umbracoUserType t INNER JOIN umbracoUser u ON u.userType = t.id WHERE u.id = @0", user.Id).FirstOrDefault();
            user.AllowedSections = _database.Fetch<string>("SELECT app FROM umbracoUser2app WHERE [user] = @0", user.Id);
            return user;
        }

        /// <summary>
        /// The stand-in's sign-in: an enabled user whose stored password equals the one given.
        /// </summary>
        public bool ValidateCredentials(string username, string password)
        {
            var user = GetByUsername(username) as User;
            return user != null && string.Equals(user.RawPasswordValue, password, StringComparison.Ordinal);
        }
    }

    public class ServiceContext
    {
        public ServiceContext(Database database)
        {
            ContentService = new ContentService(database);
            MediaService = new MediaService(database);
            EntityService = new EntityService(database);
            UserService = new UserService(database);
            ContentTypeService = new ContentTypeService(database);
            DataTypeService = new DataTypeService(database);
            LocalizationService = new LocalizationService(database);
            FileService = new FileService();
            MacroService = new MacroService();
            RelationService = new RelationService();
            MemberTypeService = new MemberTypeService(database);
            MemberGroupService = new MemberGroupService();
        }

        public ContentService ContentService { get; private set; }
        public MediaService MediaService { get; private set; }
        public EntityService EntityService { get; private set; }
        public UserService UserService { get; private set; }
        // Data types first: a data type container is theirs, though ContentTypeService takes any container.
        public DataTypeService DataTypeService { get; private set; }
        public ContentTypeService ContentTypeService { get; private set; }
        public LocalizationService LocalizationService { get; private set; }
        public FileService FileService { get; private set; }
        public MacroService MacroService { get; private set; }
        public RelationService RelationService { get; private set; }
        public MemberTypeService MemberTypeService { get; private set; }
        public MemberGroupService MemberGroupService { get; private set; }

        /// <summary>
        /// Saves the entity through the service whose Save (or SaveContainer) takes it.
        /// </summary>
        public void Save(IEntity entity)
        {
            Invoke("Save", entity, null);
        }

        /// <summary>
        /// Deletes the entity through the service whose Delete (or DeleteContainer) takes it.
        /// </summary>
        public void Delete(IEntity entity, int userId)
        {
            Invoke("Delete", entity, userId);
        }

        private void Invoke(string action, IEntity entity, int? userId)
        {
            foreach (var service in GetType().GetProperties().Where(p => p.PropertyType != typeof(IEnumerable<IEntity>)).Select(p => p.GetValue(this)))
            {
                var method = service.GetType().GetMethods()
                    .Where(m => (m.Name == action || m.Name == action + "Container") && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(entity))
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault();
                if (method != null)
                {
                    method.Invoke(service, method.GetParameters().Length == 1 ? new object[] { entity } : new object[] { entity, userId ?? 0 });
                    return;
                }
            }
            throw new ArgumentException("No service takes a " + entity.GetType().Name);
        }

        /// <summary>
        /// Every entity that the schema services hold.
        /// </summary>
        public IEnumerable<IEntity> SchemaEntities
        {
            get
            {
                return new MemoryService[] { ContentTypeService, DataTypeService, LocalizationService, FileService, MacroService, RelationService, MemberTypeService, MemberGroupService }
                    .SelectMany(s => s.GetAll());
            }
        }
    }
}
