/*
 * Exercises Courier's NHibernate persistence provider and two revision tasks against a fresh
 * database, checking the results with raw SQL. xUnit builds a new class instance for every test,
 * so the field initializer resets the database for each one. Persist opens one session and runs
 * each data type in its own transaction. The persisters' AvailableItems lists top-level items for
 * a null parent and children for an item id. The task tests write revision item files into a
 * temporary folder and run CleanDefaultUmbracoDataOnRestoreTask or
 * NormalizeMemberTypeGuidsOnExtractionTask over it, then check node texts and unique ids. The
 * helpers build data types, write revision files and read node text or prevalues.
 */
using System;
using System.IO;
using System.Linq;
using Torrinex.CacheHandler.Tasks;
using Umbraco.Core;
using Umbraco.Core.Persistence;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.ProviderModel;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.Persistence.V6.NHibernate;
using Xunit;
using Models = Umbraco.Core.Models;
using File = System.IO.File;

namespace Torrinex.Tests
{
    public class PersistenceTests
    {
        /// <summary>
        /// Runs once per test, because xUnit creates a new instance of the class for every test.
        /// </summary>
        private readonly ApplicationContext _application = TestDatabase.Fresh();

        private Database Database
        {
            get { return _application.DatabaseContext.Database; }
        }

        private static NHibernateProvider Provider
        {
            // Each read builds a new ExecutionContext, so a caller that needs one session across
            // several calls must keep the returned instance.
            get { return (NHibernateProvider)new ExecutionContext().DatabasePersistence; }
        }

        [Fact]
        public void Persisting_a_data_type_creates_it_and_a_second_time_updates_its_prevalues()
        {
            var key = Guid.NewGuid();
            // The prevalues take their sort order from their position, so red and green are stored
            // as "red:0" and "green:1".
            Persist(DataType(key, "Colours", "red", "green"));

            var nodeId = Database.ExecuteScalar<int>("SELECT id FROM umbracoNode WHERE uniqueID = @0 AND nodeObjectType = @1", key, NodeObjectTypes.DataType);
            Assert.Equal("Umbraco.ColorPicker", Database.ExecuteScalar<string>("SELECT propertyEditorAlias FROM cmsDataType WHERE nodeId = @0", nodeId));
            Assert.Equal(new[] { "red:0", "green:1" }, Prevalues(nodeId));

            // A second unit of work in the same session is committed too.
            var sizes = Guid.NewGuid();
            // Persisting the same key again replaces its prevalues and keeps a single cmsDataType
            // row. The second item, in its own transaction within the same session, must also
            // reach the database.
            Persist(DataType(key, "Colours", "green", "blue"), DataType(sizes, "Sizes", "small"));

            Assert.Equal(new[] { "green:0", "blue:1" }, Prevalues(nodeId));
            Assert.Equal(1, Database.ExecuteScalar<int>("SELECT COUNT(*) FROM cmsDataType WHERE nodeId = @0", nodeId));
            Assert.Equal(1, Database.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoNode WHERE uniqueID = @0", sizes));
        }

        [Fact]
        public void The_persisters_list_what_is_in_the_tables_and_children_under_their_parent()
        {
            // Home is saved first so that its Id exists to be used as About's ParentId.
            var home = new Umbraco.Core.Services.Content { Name = "Home" };
            _application.Services.ContentService.Save(home);
            var about = new Umbraco.Core.Services.Content { Name = "About", ParentId = home.Id };
            _application.Services.ContentService.Save(about);
            var dataTypeKey = Guid.NewGuid();
            Persist(DataType(dataTypeKey, "Listed", "x"));
            var parentKey = Guid.NewGuid();
            // The parent row uses a fixed parent id, and the child row points at parentKey; the
            // lookup below finds the parent by its Name.
            Database.Execute("INSERT INTO cmsDictionary (id, parent, [key]) VALUES (@0, @1, @2)", parentKey, new Guid("41C7638D-F529-4BFF-853E-59A0C2FB1BDE"), "Greetings");
            Database.Execute("INSERT INTO cmsDictionary (id, parent, [key]) VALUES (@0, @1, @2)", Guid.NewGuid(), parentKey, "Greetings.Hello");

            var documents = Provider.GetCrudForType(typeof(Document));
            // A null parent lists only top-level items, while an item's ItemId lists its children.
            var root = documents.AvailableItems<Document>(null).Single(i => i.Name == "Home");
            Assert.True(root.HasChildren);
            Assert.Equal(new[] { "About" }, documents.AvailableItems<Document>(root.ItemId).Select(i => i.Name));

            Assert.Contains(Provider.GetCrudForType(typeof(DataType)).AvailableItems<DataType>(null), i => i.ItemId.Id == dataTypeKey.ToString() && i.Name == "Listed");

            var dictionary = Provider.GetCrudForType(typeof(DictionaryItem));
            var greetings = dictionary.AvailableItems<DictionaryItem>(null).Single(i => i.Name == "Greetings");
            Assert.True(greetings.HasChildren);
            Assert.Equal(new[] { "Greetings.Hello" }, dictionary.AvailableItems<DictionaryItem>(greetings.ItemId).Select(i => i.Name));
        }

        [Fact]
        public void Node_ids_and_unique_ids_look_each_other_up()
        {
            var file = new Guid("4c52d8ab-54e6-40cd-999c-7a5f24903e4d");
            var provider = Provider;

            // The fixed key must already exist as a MediaType node in a fresh database, since the
            // lookup is expected to return a non-zero id.
            var id = provider.GetNodeId(file);
            Assert.NotEqual(0, id);
            Assert.Equal(id, provider.GetNodeId(file, NodeObjectTypes.MediaType));
            Assert.Equal(file, provider.GetUniqueId(id));
            Assert.Equal(file, provider.GetUniqueId(id, NodeObjectTypes.MediaType));
            Assert.Equal(Tuple.Create(file, NodeObjectTypes.MediaType), provider.GetUniqueIdWithType(id));

            // Misses never throw. An unknown key gives 0, and so does a known key under the wrong
            // node type; an unknown id gives Guid.Empty, or a pair of Guid.Empty values from
            // GetUniqueIdWithType.
            Assert.Equal(0, provider.GetNodeId(Guid.NewGuid()));
            Assert.Equal(0, provider.GetNodeId(file, NodeObjectTypes.DocumentType));
            Assert.Equal(Guid.Empty, provider.GetUniqueId(987654));
            Assert.Equal(Tuple.Create(Guid.Empty, Guid.Empty), provider.GetUniqueIdWithType(987654));
        }

        [Fact]
        public void A_restore_gives_the_default_types_the_revisions_unique_ids()
        {
            var member = Guid.NewGuid();
            var image = Guid.NewGuid();
            var revision = TempFolder.Create();
            Write(revision, "membertypes", new MemberType { Name = "Member", Alias = "Member", UniqueId = member });
            Write(revision, "mediatypes", new MediaType { Name = "Image", Alias = "Image", UniqueId = image });
            // The revision holds Member, Image and Folder types with their own keys. After the
            // task each key must name a node with the matching text.
            Write(revision, "mediatypes", new MediaType { Name = "Folder", Alias = "Folder", UniqueId = new Guid("f38bd2d7-65d0-48e6-95dc-87ce06ec2d3d") });

            Run(new CleanDefaultUmbracoDataOnRestoreTask(new ExecutionContext(), Local(), Local(), revision));

            Assert.Equal("Member", NodeText(member));
            Assert.Equal("Image", NodeText(image));
            Assert.Equal("Folder", NodeText(new Guid("f38bd2d7-65d0-48e6-95dc-87ce06ec2d3d")));
            // This fixed key is expected to have no node once the restore has run.
            Assert.Null(NodeText(new Guid("cc07b313-0843-4aa8-bbda-871c8da728c8")));
        }

        [Fact]
        public void Normalising_gives_a_member_type_and_its_properties_the_revisions_unique_ids()
        {
            // The member type and its property are saved with keys the database chooses, and the
            // revision then gives the same aliases different keys.
            var partner = new Models.MemberType { Name = "Partner", Alias = "partner" };
            partner.PropertyTypes.Add(new Models.PropertyType { Alias = "company", Name = "Company" });
            _application.Services.MemberTypeService.Save(partner);
            var key = Guid.NewGuid();
            var company = Guid.NewGuid();
            var revision = TempFolder.Create();
            var item = new MemberType { Name = "Partner", Alias = "partner", UniqueId = key };
            item.Properties.Add(new ContentTypeProperty { Alias = "company", Name = "Company", UniqueId = company });
            Write(revision, "membertypes", item);

            Run(new NormalizeMemberTypeGuidsOnExtractionTask(new ExecutionContext(), Local(), Local(), revision));

            Assert.Equal("Partner", NodeText(key));
            // The property type now has the revision's key, not the key it was saved with.
            Assert.Equal(company, Database.ExecuteScalar<Guid>("SELECT UniqueID FROM cmsPropertyType WHERE Alias = @0", "company"));

            // A new UniqueId gives a second file, so the folder now holds two "partner" member
            // types and the task refuses them.
            Write(revision, "membertypes", new MemberType { Name = "Partner", Alias = "partner", UniqueId = Guid.NewGuid() });
            Assert.Throws<InvalidOperationException>(() => Run(new NormalizeMemberTypeGuidsOnExtractionTask(new ExecutionContext(), Local(), Local(), revision)));
        }

        internal static DataType DataType(Guid key, string name, params string[] prevalues)
        {
            var dataType = new DataType { ItemId = new ItemIdentifier(key.ToString(), ItemProviderIds.dataTypeItemProviderGuid), Name = name, UniqueID = key, PropertyEditorAlias = "Umbraco.ColorPicker", DataBaseDataType = "Nvarchar" };
            // The Select index sets SortOrder to 0, 1, … in the order given, and Alias is left
            // empty.
            dataType.Prevalues.AddRange(prevalues.Select((v, i) => new DataTypePrevalue { Value = v, SortOrder = i, Alias = string.Empty }));
            return dataType;
        }

        /// <summary>
        /// Each data type in a transaction of its own, all in one session.
        /// </summary>
        private static void Persist(params DataType[] dataTypes)
        {
            // Provider is read once, so the session and the transactions all run on the same
            // provider instance.
            var provider = Provider;
            provider.OpenSession("test");
            foreach (var dataType in dataTypes)
            {
                provider.BeginTransaction("test");
                provider.GetCrudForType(typeof(DataType)).PersistItem(dataType);
                provider.CommitTransaction("test");
            }
            provider.CloseSession("test");
        }

        private string[] Prevalues(int nodeId)
        {
            // The concatenation gives strings such as "red:0", ordered by sort order.
            return Database.Fetch<string>("SELECT value || ':' || sortorder FROM cmsDataTypePreValues WHERE datatypeNodeId = @0 ORDER BY sortorder", nodeId).ToArray();
        }

        private string NodeText(Guid key)
        {
            // Returns null when no node has the key.
            return Database.ExecuteScalar<string>("SELECT text FROM umbracoNode WHERE uniqueID = @0", key);
        }

        private static Repository Local()
        {
            // Each call builds a new Repository on the default provider.
            return new Repository(RepositoryProviderCollection.Instance.Default);
        }

        private static void Run(Umbraco.Courier.Core.Tasks.BaseRevisionTask task)
        {
            task.Run();
        }

        private static void Write(string revision, string directory, ContentTypeBase item)
        {
            // ItemId is set from UniqueId with an empty provider id, and the file is named by
            // UniqueId, so writing with a new key adds a file instead of replacing one.
            item.ItemId = new ItemIdentifier(item.UniqueId.ToString(), Guid.Empty);
            var folder = Path.Combine(revision, directory);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, item.UniqueId + ".courier"), Umbraco.Courier.Core.Serialization.Serializer.Serialize(item, item.GetType()));
        }
    }
}
