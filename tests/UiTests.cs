/*
 * Exercises the backoffice UI helpers: CompareHelper comparing items stored in two Courier
 * web-service repositories, the tree menus read through the ApplicationTree API, and the local
 * restore endpoints. Each test builds its own site or repositories. Menu turns a menu response
 * into a list of item aliases, falling back to the name where an item has no alias.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torrinex.CacheHandler.UI;
using Umbraco.Courier.Core;
using Umbraco.Courier.ItemProviders;
using Umbraco.Courier.RepositoryProviders;
using Xunit;
using File = System.IO.File;

namespace Torrinex.Tests
{
    public class UiTests
    {
        [Fact]
        public void Comparing_reports_the_differences_of_data_types_and_of_document_types()
        {
            var context = new ExecutionContext();
            // A fresh GUID appended to both repository addresses keeps the items this run extracts
            // apart from those of earlier runs.
            var run = Guid.NewGuid();
            var local = new CourierWebserviceRepositoryProvider(context, 0, "http://127.0.0.1:9001/" + run);
            var remote = new CourierWebserviceRepositoryProvider(context, 0, "http://127.0.0.1:9002/" + run);
            var dataType = new ItemIdentifier(Guid.NewGuid().ToString(), ItemProviderIds.dataTypeItemProviderGuid);
            var saved = new DateTime(2026, 1, 2, 3, 4, 5);
            local.Extract(new DataType { ItemId = dataType, TimeStamp = saved, Name = "Colours", PropertyEditorAlias = "Umbraco.ColorPicker", Prevalues = { new DataTypePrevalue { Value = "red" } } });
            // The remote copy is saved 125 seconds later, uses another property editor and adds a
            // second prevalue, which the report lists as PropertyEditorAlias, Prevalues and
            // Configuration issues.
            remote.Extract(new DataType { ItemId = dataType, TimeStamp = saved.AddSeconds(125), Name = "Colours", PropertyEditorAlias = "Umbraco.DropDown", Prevalues = { new DataTypePrevalue { Value = "red" }, new DataTypePrevalue { Value = "blue", SortOrder = 1 } } });
            var documentType = new ItemIdentifier(Guid.NewGuid().ToString(), ItemProviderIds.documentTypeItemProviderGuid);
            var title = Guid.NewGuid();
            local.Extract(new DocumentType { ItemId = documentType, TimeStamp = saved, Name = "Page", Alias = "page", Properties = { new ContentTypeProperty { UniqueId = title, Name = "Title", Alias = "title" }, new ContentTypeProperty { UniqueId = Guid.NewGuid(), Name = "Body", Alias = "body" } } });
            // An hour later, the remote copy renames the document type alias and, for the Title
            // property with the same UniqueId, changes its alias to heading, while Body exists
            // only locally.
            remote.Extract(new DocumentType { ItemId = documentType, TimeStamp = saved.AddHours(1), Name = "Page", Alias = "webPage", Properties = { new ContentTypeProperty { UniqueId = title, Name = "Title", Alias = "heading" } } });
            var folder = TempFolder.Create();
            // CompareHelper takes the remote provider before the local one and writes its log into
            // the given folder.
            var compare = new CompareHelper(context, remote, local, folder);

            var dataTypeReport = compare.Compare(dataType, "Colours");
            Assert.Equal(new[] { "PropertyEditorAlias", "Prevalues", "Configuration" }, dataTypeReport.Issues.Select(i => i.Property));
            // TimeSpan is the gap in seconds between the two time stamps: 125 here and 3600 for
            // the document type.
            Assert.Equal(125, dataTypeReport.TimeSpan);
            var documentTypeReport = compare.Compare(documentType, "Page");
            Assert.Equal(3600, documentTypeReport.TimeSpan);
            var issues = documentTypeReport.Issues.ToList();
            // The two Alias issues come from the document type alias and the Title property alias;
            // Body, missing remotely, gives an issue with no property.
            Assert.Equal(new[] { "Alias", "Alias", null }, issues.Select(i => i.Property));
            Assert.Equal("The 'Body' field is missing", issues[2].Title);
            // An item of a kind that is not compared, here a template, gives a report whose Issues
            // is null rather than empty.
            Assert.Null(compare.Compare(new ItemIdentifier("x", ItemProviderIds.templateItemProviderGuid), "Home").Issues);
            // The comparelog.txt file in the given folder records the compared data, including the
            // remote alias.
            Assert.Contains("webPage", File.ReadAllText(Path.Combine(folder, "comparelog.txt")));
        }

        [Fact]
        public void Content_menus_offer_transfer_where_there_is_a_next_environment_and_restore_on_the_root()
        {
            var site = DeployApiTests.SignedInSite();
            var browser = site.Create<Browser>();
            // The content root offers both transfer and Restore, a media node offers transfer but
            // no Restore, and the settings root offers neither.
            Assert.Equal(new[] { "create", "refreshNode", "Queue for transfer", "Restore" }, Menu(browser, "content", "-1"));
            Assert.Equal(new[] { "create", "delete", "refreshNode", "Queue for transfer" }, Menu(browser, "media", "1234"));
            Assert.Equal(new[] { "create", "refreshNode" }, Menu(browser, "settings", "-1"));

            // An empty file named live is written into an environment folder next to the site root
            // before the blueprints menu is read; that menu then carries no transfer or restore
            // item.
            var environment = Path.Combine(Path.GetDirectoryName(site.Root), "environment");
            Directory.CreateDirectory(environment);
            File.WriteAllText(Path.Combine(environment, "live"), string.Empty);
            Assert.Equal(new[] { "create", "refreshNode" }, Menu(browser, "blueprints", "-1"));
        }

        [Fact]
        public void The_document_types_menu_has_no_import_or_export()
        {
            var site = DeployApiTests.SignedInSite();
            Assert.Equal(new[] { "create", "refreshNode" }, Menu(site.Create<Browser>(), "documentTypes", "-1"));
        }

        [Fact]
        public void A_local_restore_is_refused_to_a_remote_request_and_to_a_site_with_content()
        {
            var site = DeployApiTests.SignedInSite("umbraco_local_restore");
            var browser = site.Create<Browser>();
            const string login = "{\"login\":\"deployer\",\"password\":\"secret\"}";
            browser.RemoteAddress = "192.0.2.10";
            // A request from another address is refused with 401 even with the right login; from
            // the local machine, a wrong password gives 400 and the right one gives 200.
            Assert.Equal(401, browser.Send("POST", "umbraco/api/LocalRestore/PullRemoteContent", login).Status);
            browser.RemoteAddress = "127.0.0.1";
            Assert.Equal(400, browser.Send("POST", "umbraco/api/LocalRestore/PullRemoteContent", "{\"login\":\"deployer\",\"password\":\"wrong\"}").Status);
            Assert.Equal(200, browser.Send("POST", "umbraco/api/LocalRestore/PullRemoteContent", login).Status);

            // Once a content node named Home is saved, the site has content and RestoreWebSite
            // answers 401.
            DeployApiTests.Post(browser, "umbraco/backoffice/api/Entities/PostSave?type=Content", "{\"Name\":\"Home\"}");
            Assert.Equal(401, browser.Send("POST", "umbraco/api/LocalRestore/RestoreWebSite", string.Empty).Status);
        }

        private static string[] Menu(Browser browser, string tree, string id)
        {
            var menu = DeployApiTests.Get(browser, "umbraco/backoffice/api/ApplicationTree/GetMenu?treeAlias=" + tree + "&id=" + id);
            // Each item is shown by its Alias, or by its Name when the Alias is null, which is why
            // items such as Queue for transfer appear by name.
            return menu["Items"].Select(i => (string)i["Alias"] ?? (string)i["Name"]).ToArray();
        }
    }
}
