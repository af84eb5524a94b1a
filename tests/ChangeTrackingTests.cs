/*
 * Checks that changes to items are mirrored as ".courier" files under the cache data folder. The
 * first test resets the database, makes a site and runs SavesAndDeletes in it. SavesAndDeletes
 * saves a document type, a data type, a template and a dictionary item through the host's
 * services, polls until their files appear, checks what they contain, then deletes the items and
 * polls until the files are gone. The second test runs DeleteItemTask directly on files it writes
 * into a temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using Torrinex.CacheHandler.FileSystems;
using Torrinex.CacheHandler.Managers;
using Torrinex.CacheHandler.Tasks;
using Umbraco.Core.Models;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.ProviderModel;
using Xunit;
using File = System.IO.File;

namespace Torrinex.Tests
{
    public class ChangeTrackingTests
    {
        [Fact]
        public void Saving_schema_items_writes_their_files_and_deleting_them_removes_the_files()
        {
            TestDatabase.Fresh();
            var site = Site.Create();
            site.Create<SavesAndDeletes>().Run();
        }

        [Fact]
        public void Deleting_a_document_removes_its_files_and_leaves_a_delete_marker()
        {
            var root = TempFolder.Create();
            var fileSystem = new FileSystem(root);
            var key = Guid.NewGuid().ToString();
            var document = Path.Combine(fileSystem.AbsoluteCacheDataFolderPath, "documents", key + ".courier");
            // A document has two files with the same key, one under documents and one under
            // properties. Both have to go.
            var properties = Path.Combine(fileSystem.AbsoluteCacheDataFolderPath, "properties", key + ".courier");
            foreach (var file in new[] { document, properties })
            {
                // WriteAllText does not create folders, so each folder is made first.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "<Document />");
            }

            var provider = ItemProviderCollection.Instance.GetProvider(ItemProviderIds.documentItemProviderGuid, null);
            // Only the document file is expected to leave a ".delete" marker beside it. The
            // properties file is checked only for removal.
            new DeleteItemTask(fileSystem, null, new ItemIdentifier(key, provider.Id), provider, "Removing", "", "").Run();

            Assert.False(File.Exists(document));
            Assert.False(File.Exists(properties));
            Assert.True(File.Exists(document + ".delete"));
        }

        /// <summary>
        /// Saves and deletes through the host's services in a site, with the change tracking of
        /// the site's start attached.
        /// </summary>
        public class SavesAndDeletes : SiteObject
        {
            public void Run()
            {
                // The cache folder is resolved from the base directory of the current application
                // domain.
                var root = AppDomain.CurrentDomain.BaseDirectory;
                var fileSystem = new FileSystem(root);
                // TestDatabase.Fresh() is called again here, and its Services are the ones that
                // the saves and deletes below go through.
                var services = TestDatabase.Fresh().Services;
                new UmbracoEventManager(fileSystem, null, new Version(7, 7, 2), AppDomain.CurrentDomain.GetAssemblies());

                var documentType = new ContentType { Name = "Home Page", Alias = "homePage" };
                documentType.PropertyTypes.Add(new PropertyType { Alias = "title", Name = "Title" });
                var dataType = new DataTypeDefinition { Name = "Colours", PropertyEditorAlias = "Umbraco.ColorPicker", DatabaseType = "Nvarchar" };
                dataType.Prevalues.AddRange(new[] { "red", "green" });
                var template = new Template { Name = "Home", Alias = "home" };
                var dictionaryItem = new DictionaryItem { ItemKey = "Welcome" };

                services.ContentTypeService.Save(documentType);
                services.DataTypeService.Save(dataType);
                services.FileService.Save(template);
                services.LocalizationService.Save(dictionaryItem);

                // Document types and data types are filed under their Key GUID, templates under
                // their alias ("templates/home.courier") and dictionary items under their item key
                // ("dictionaryitems/Welcome.courier").
                var files = new[]
                {
                    Path.Combine(fileSystem.AbsoluteCacheDataFolderPath, "documenttypes", documentType.Key + ".courier"),
                    Path.Combine(fileSystem.AbsoluteCacheDataFolderPath, "datatypes", dataType.Key + ".courier"),
                    Path.Combine(fileSystem.AbsoluteCacheDataFolderPath, "templates", "home.courier"),
                    Path.Combine(fileSystem.AbsoluteCacheDataFolderPath, "dictionaryitems", "Welcome.courier")
                };
                // The files are written apart from the Save calls, so the test polls instead of
                // checking at once. The text names what was awaited.
                TestDatabase.WaitFor(() => files.All(File.Exists), "the saved items' files");
                // The document type file must hold both its own alias and the alias of its
                // property type.
                Assert.Contains("<Alias>homePage</Alias>", File.ReadAllText(files[0]));
                Assert.Contains("<Alias>title</Alias>", File.ReadAllText(files[0]));
                // The data type file must hold its prevalues; "green" is the second one added.
                Assert.Contains("<Value>green</Value>", File.ReadAllText(files[1]));
                Assert.Contains("<Name>Home</Name>", File.ReadAllText(files[2]));

                services.ContentTypeService.Delete(documentType);
                services.DataTypeService.Delete(dataType);
                services.FileService.Delete(template);
                services.LocalizationService.Delete(dictionaryItem);

                // Passes only once every one of the four files is gone.
                TestDatabase.WaitFor(() => !files.Any(File.Exists), "the deleted items' files to go");
            }
        }
    }
}
