/*
 * Runs whole sites and drives them over HTTP, checking the files, markers and database they
 * change. The tests cover the admin rebuild and forced deploy, the no-nodes splash page that
 * restores a new site and reports progress, the minor-version upgrade, regenerating every revision
 * file, and a restore that applies a deletion marker. Work started by a request can finish after
 * the response, so each result is polled with TestDatabase.WaitFor. Regenerates runs inside the
 * site so it can use the site's services and file system directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Torrinex.CacheHandler;
using Torrinex.CacheHandler.FileSystems;
using Umbraco.Core;
using Umbraco.Core.Persistence;
using Umbraco.Courier.Core;
using Umbraco.Courier.ItemProviders;
using Xunit;
using File = System.IO.File;

namespace Torrinex.Tests
{
    public class SiteJobTests
    {
        [Fact]
        public void The_admin_api_rebuilds_the_files_and_forces_a_deploy()
        {
            var site = DeployApiTests.SignedInSite();
            var browser = site.Create<Browser>();
            browser.Send("GET", "umbraco/api/Start/Nothing");
            var type = DeployApiTests.Post(browser, "umbraco/backoffice/api/Entities/PostSave?type=MediaType", "{\"Name\":\"Video\",\"Alias\":\"video\"}");
            // The revision file is named by the Key that the save returned, under
            // data/Revision/mediatypes.
            var file = site.MapPath("data/Revision/mediatypes/" + type["Key"] + ".courier");
            TestDatabase.WaitFor(() => File.Exists(file), "the media type's file");

            // The whole revision folder is removed, so the file reappearing shows that Rebuild
            // wrote it again from the database.
            Directory.Delete(site.MapPath("data/Revision"), true);
            Assert.Equal("Rebuilding", (string)DeployApiTests.Get(browser, "umbraco/backoffice/api/CourierAdmin/Rebuild"));
            TestDatabase.WaitFor(() => File.Exists(file), "the rebuilt file");
            Assert.Contains("<Alias>video</Alias>", File.ReadAllText(file));

            // The completion marker is removed first, so its reappearance shows that the forced
            // deploy ran.
            File.Delete(site.MapPath("data/deploy-complete"));
            Assert.Equal("Deploy started", (string)DeployApiTests.Get(browser, "umbraco/backoffice/api/CourierAdmin/ForceDeploy"));
            TestDatabase.WaitFor(() => File.Exists(site.MapPath("data/deploy-complete")), "the forced deploy");
        }

        [Fact]
        public void The_no_nodes_page_restores_the_site_and_reports_its_progress()
        {
            // A new site: the start creates the SQL CE data file and deploys the revision into it.
            var site = Site.Create("site", StartTests.EmptySqlServer);
            var fileSystem = new FileSystem(site.Root);
            var key = Guid.NewGuid();
            DeployTests.WriteItem(fileSystem, "documenttypes", new DocumentType { ItemId = new ItemIdentifier(key.ToString(), ItemProviderIds.documentTypeItemProviderGuid), Name = "News", Alias = "news", UniqueId = key });
            var video = Guid.NewGuid();
            DeployTests.WriteItem(fileSystem, "mediatypes", new MediaType { ItemId = new ItemIdentifier(video.ToString(), ItemProviderIds.mediaTypeItemProviderGuid), Name = "Video", Alias = "video", UniqueId = video });
            var colours = PersistenceTests.DataType(Guid.NewGuid(), "Colours", "red", "green");
            DeployTests.WriteItem(fileSystem, "datatypes", colours);
            var browser = site.Create<Browser>();
            // Sends a page event as an AJAX request named by the X-Event header. The body starts
            // with a JSON object followed by other text, so only the part up to the first '}' is
            // parsed; nested objects in a reply would be cut short.
            Func<string, JToken> send = name =>
            {
                var body = browser.Send("GET", "config/splashes/noNodes.aspx", null, "X-Requested-With: XMLHttpRequest", "X-Component: __Page", "X-Event: " + name).Body;
                Assert.True(body.StartsWith("{"), body);
                return JToken.Parse(body.Substring(0, body.IndexOf('}') + 1));
            };

            Assert.True((bool)send("courier-initiate")["HasConfiguredDatabase"]);
            TestDatabase.WaitFor(() => File.Exists(site.MapPath("data/deploy-complete")), "the start's deploy");
            var data = new Database("Data Source=" + site.MapPath("App_Data/Umbraco.sdf"), "System.Data.SqlServerCe.4.0");
            // The data type and the media type exist in the new SQL CE file after the start's
            // deploy.
            Assert.Equal(new[] { "Colours", "Video" }, data.Fetch<string>("SELECT text FROM umbracoNode WHERE uniqueID IN (@0) ORDER BY text", new[] { colours.UniqueID, video }));
            // Both prevalues of Colours, red and green, were stored.
            Assert.Equal(2, data.ExecuteScalar<int>("SELECT COUNT(*) FROM cmsDataTypePreValues p JOIN umbracoNode n ON n.id = p.datatypeNodeId WHERE n.uniqueID = @0", colours.UniqueID));
            send("courier-extract");
            var update = send("courier-update");
            Assert.True((bool)update["IsDone"]);
            Assert.Equal(100, (int)update["PercentComplete"]);
            Assert.Contains("Extracting [Document types] 'News'", update["Updates"].Select(u => (string)u));
            // Three items were extracted: the document type, the media type and the data type
            // written above. courier-reset then brings the count back to 0.
            Assert.Equal(3, (int)send("courier-summary")["ItemsExtracted"]);
            send("courier-reset");
            Assert.Equal(0, (int)send("courier-summary")["ItemsExtracted"]);
        }

        [Fact]
        public void The_minor_version_upgrade_brings_the_site_to_the_hosts_version()
        {
            // The stored configuration status is set to 7.6.0, so the site sees an upgrade as
            // pending; afterwards web.config must hold 7.7.2.
            var site = Site.Create(configure: config => config.Root.Element("appSettings").Elements("add").Single(a => (string)a.Attribute("key") == "umbracoConfigurationStatus").SetAttributeValue("value", "7.6.0"));
            TestDatabase.AddUser(TestDatabase.Fresh(TestDatabase.Name), "deployer", "secret");
            var browser = site.Create<Browser>();
            // The plain request is refused with 401, while DeployApiTests.Get on the same path
            // succeeds.
            Assert.Equal(401, browser.Send("GET", "umbraco/Upgrades/MinorVersionUpgradeService/GetUpgradeSteps").Status);
            Assert.Equal("UmbracoVersion", (string)DeployApiTests.Get(browser, "umbraco/Upgrades/MinorVersionUpgradeService/GetUpgradeSteps")["Steps"][0]["Name"]);

            Assert.True((bool)DeployApiTests.Post(browser, "umbraco/Upgrades/MinorVersionUpgradeService/PostPerformUpgrade", "{\"InstallId\":\"" + Guid.NewGuid() + "\"}")["ProcessComplete"]);
            Assert.Contains("value=\"7.7.2\"", File.ReadAllText(site.MapPath("web.config")));
        }

        [Fact]
        public void Regenerating_everything_writes_the_file_of_each_item_in_place_of_the_old_files()
        {
            TestDatabase.Fresh();
            var site = Site.Create();
            site.Create<Regenerates>().Run();
        }

        [Fact]
        public void A_restore_deletes_the_pages_marked_for_deletion()
        {
            var site = DeployApiTests.SignedInSite();
            var browser = site.Create<Browser>();
            var page = DeployApiTests.Post(browser, "umbraco/backoffice/api/Entities/PostSave?type=Content", "{\"Name\":\"Old page\"}");
            Directory.CreateDirectory(site.MapPath("data/Revision/documents"));
            // A ".courier.delete" file named by the page's key under documents marks that page for
            // deletion.
            File.WriteAllText(site.MapPath("data/Revision/documents/" + page["Key"] + ".courier.delete"), string.Empty);

            var restore = DeployApiTests.Post(browser, "umbraco/backoffice/api/Deploy/RestoreWebSite", null);
            var database = TestDatabase.Fresh().DatabaseContext.Database;
            // The wait message includes the restore's task id to tie a timeout to that task.
            TestDatabase.WaitFor(() => database.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoNode WHERE uniqueID = @0", (string)page["Key"]) == 0, "the page to go, after task " + restore["id"]);
        }

        public class Regenerates : SiteObject
        {
            public void Run()
            {
                var fileSystem = new FileSystem(AppDomain.CurrentDomain.BaseDirectory);
                var services = ApplicationContext.EnsureContext().Services;
                services.FileService.Save(new Umbraco.Core.Models.Template { Name = "Landing", Alias = "landing" });
                // The stale file matches no template, so regenerating must remove it while writing
                // the new template's file.
                var stale = Path.Combine(fileSystem.AbsoluteCacheDataFolderPath, "templates", "gone.courier");
                Directory.CreateDirectory(Path.GetDirectoryName(stale));
                File.WriteAllText(stale, "<Template />");

                Api.RegenerateEverything(fileSystem);

                // The regenerated file is named by the template's alias, "landing".
                var file = Path.Combine(fileSystem.AbsoluteCacheDataFolderPath, "templates", "landing.courier");
                TestDatabase.WaitFor(() => File.Exists(file), "the template's file");
                Assert.Contains("<Name>Landing</Name>", File.ReadAllText(file));
                Assert.False(File.Exists(stale));
            }
        }
    }
}
