/*
 * Tests the Deploy backoffice API end to end, by sending requests through a Browser in a site
 * whose database has the user deployer. Every request carries that user's Basic credentials. Read
 * fails the test on any status other than 200 and parses the body as JSON. Long operations return
 * a task id, and WaitForTask polls TaskStatus until that task is complete and then asserts that it
 * had no error. The tests cover the environment report, queueing, packaging and deploying a page
 * tree, pulling and restoring remote content, and clearing a queue.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Umbraco.Courier.Core;
using Umbraco.Courier.Core.Serialization;
using Umbraco.Courier.ItemProviders;
using Xunit;
using File = System.IO.File;

namespace Torrinex.Tests
{
    public class DeployApiTests
    {
        private const string Api = "umbraco/backoffice/api/Deploy/";

        [Fact]
        public void The_environment_is_local_or_the_one_the_marker_names()
        {
            var site = SignedInSite();
            var browser = site.Create<Browser>();
            // With no marker file, the source is local, the destination is Development, and all
            // three environment types are available.
            var local = Get(browser, Api + "Environment");
            Assert.Equal("local", (string)local["source"]);
            Assert.Equal("Development", (string)local["destination"]);
            Assert.Equal("http://127.0.0.1:8081", (string)local["url"]);
            Assert.Equal("torrinex-demo", (string)local["alias"]);
            Assert.True((bool)local["localEnvironment"]);
            Assert.Equal(new[] { "development", "staging", "live" }, local["available"].Select(e => (string)e["type"]));

            // The marker folder sits next to the site root, not inside it. A file named after the
            // environment, even an empty one, makes that environment the source. That environment
            // then drops out of the available list.
            var environment = Path.Combine(Path.GetDirectoryName(site.Root), "environment");
            Directory.CreateDirectory(environment);
            File.WriteAllText(Path.Combine(environment, "staging"), string.Empty);
            var staging = Get(browser, Api + "Environment");
            Assert.Equal("Staging", (string)staging["source"]);
            Assert.Equal("Live", (string)staging["destination"]);
            Assert.Equal(new[] { "development", "live" }, staging["available"].Select(e => (string)e["type"]));
        }

        [Fact]
        public void A_queued_page_is_packaged_and_deployed_to_the_next_environment()
        {
            var site = SignedInSite();
            var browser = site.Create<Browser>();
            var page = Post(browser, "umbraco/backoffice/api/Entities/PostSave?type=Content", "{\"Name\":\"Products\"}");
            // The parent Id is put into the JSON as raw text, so a numeric Id like 1051 gives
            // "ParentId":1051.
            var child = Post(browser, "umbraco/backoffice/api/Entities/PostSave?type=Content", "{\"Name\":\"Kettle\",\"ParentId\":" + page["Id"] + "}");

            // Queues the page together with its descendants. The returned id is the queueId for
            // every later call.
            var queued = Post(browser, Api + "AddToManifest", "{\"rootId\":" + page["Id"] + ",\"includeDescendants\":true}");
            var queueId = (string)queued["id"];
            Assert.True((bool)Get(browser, Api + "GetManifest?queueId=" + queueId)["Providers"][0]["Items"][0]["IncludeChildren"]);

            // Packaging runs as a task whose id is the queueId itself.
            Post(browser, Api + "Package?queueId=" + queueId, null);
            WaitForTask(browser, queueId);
            var deployment = Get(browser, Api + "GetDeployment?queueId=" + queueId);
            // The deployment is grouped by the string form of the provider GUID. The names must
            // come back parent first.
            Assert.Equal(new[] { "Products", "Kettle" }, deployment["deployment"][ItemProviderIds.documentItemProviderGuid.ToString()].Select(i => (string)i["Name"]));

            // DeployQueue starts a separate task, and its id comes back in the reply.
            var deploy = Post(browser, Api + "DeployQueue?queueId=" + queueId, null);
            WaitForTask(browser, (string)deploy["id"]);
            var remote = Path.Combine(site.Root, "App_Data", "courier", "remotes", "http___127.0.0.1_8081");
            Assert.Contains("<Name>Kettle</Name>", File.ReadAllText(Path.Combine(remote, "documents", child["Key"] + ".courier")));
            Assert.True(File.Exists(Path.Combine(remote, "properties", page["Key"] + ".courier")));
            // Once deployed, the queue's manifest comes back as JSON null.
            Assert.Equal(JTokenType.Null, Get(browser, Api + "GetManifest?queueId=" + queueId).Type);
        }

        [Fact]
        public void Pulled_remote_content_is_restored_into_the_site()
        {
            var site = SignedInSite(folderName: "Site");
            var browser = site.Create<Browser>();
            var key = Guid.NewGuid();
            var remote = Path.Combine(site.Root, "App_Data", "courier", "remotes", "http___127.0.0.1_8081", "documents");
            Directory.CreateDirectory(remote);
            // The file is named by the same key used in its ItemIdentifier and UniqueId.
            var document = new Document { ItemId = new ItemIdentifier(key.ToString(), ItemProviderIds.documentItemProviderGuid), Name = "Pulled page", UniqueId = key };
            File.WriteAllBytes(Path.Combine(remote, key + ".courier"), Serializer.Serialize(document, typeof(Document)));

            WaitForTask(browser, (string)Post(browser, Api + "PullRemoteContent", null)["id"]);
            // Pulling copies the remote item into the _restore revision folder and raises
            // pendingRestoreAvailable.
            Assert.True(File.Exists(site.MapPath("app_data/courier/revisions/_restore/documents/" + key + ".courier")));
            Assert.True((bool)Get(browser, Api + "Environment")["pendingRestoreAvailable"]);

            WaitForTask(browser, (string)Post(browser, Api + "RestoreWebSite", null)["id"]);
            var database = TestDatabase.Fresh().DatabaseContext.Database;
            // The restored page is found by its unique id in umbracoNode. The restore also clears
            // the pending flag.
            Assert.Equal("Pulled page", database.ExecuteScalar<string>("SELECT text FROM umbracoNode WHERE uniqueID = @0", key));
            Assert.False((bool)Get(browser, Api + "Environment")["pendingRestoreAvailable"]);
        }

        [Fact]
        public void Clearing_the_queue_removes_its_manifest()
        {
            var site = SignedInSite();
            var browser = site.Create<Browser>();
            // Queues the template provider from root -1, without includeDescendants.
            var queueId = (string)Post(browser, Api + "AddToManifest", "{\"rootId\":-1,\"provider\":\"" + ItemProviderIds.templateItemProviderGuid + "\"}")["id"];
            Assert.Equal(JTokenType.Object, Get(browser, Api + "GetManifest?queueId=" + queueId).Type);

            // ClearQueue answers true, and after that the manifest reads as JSON null.
            Assert.True((bool)Post(browser, Api + "ClearQueue?queueId=" + queueId, null));
            Assert.Equal(JTokenType.Null, Get(browser, Api + "GetManifest?queueId=" + queueId).Type);
        }

        /// <summary>
        /// A site on a database (the tests' unless named) that has the user deployer.
        /// </summary>
        internal static Site SignedInSite(string database = TestDatabase.Name, string folderName = "wwwroot")
        {
            // The default test database is reset. The named one is reset too and gets the user
            // deployer with password secret.
            TestDatabase.Fresh();
            TestDatabase.AddUser(TestDatabase.Fresh(database), "deployer", "secret");
            // Only the first add element under connectionStrings is pointed at the named database.
            return Site.Create(folderName, config => config.Root.Element("connectionStrings").Element("add").SetAttributeValue("connectionString", TestDatabase.ConnectionString(database)));
        }

        internal static string[] Credentials
        {
            // Base64 of "deployer:secret", matching the user made in SignedInSite.
            get { return new[] { "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("deployer:secret")) }; }
        }

        internal static JToken Get(Browser browser, string url)
        {
            return Read(browser.Send("GET", url, null, Credentials));
        }

        internal static JToken Post(Browser browser, string url, string body)
        {
            // A null body is sent as "", so Browser still adds Content-Length 0 and a JSON
            // Content-Type.
            return Read(browser.Send("POST", url, body ?? string.Empty, Credentials));
        }

        private static JToken Read(Response response)
        {
            // On failure, the message shows both the status and the body.
            Assert.True(response.Status == 200, response.Status + " " + response.Body);
            return JToken.Parse(response.Body);
        }

        private static void WaitForTask(Browser browser, string id)
        {
            JToken status = null;
            // The last reply is kept in status. Polling goes on while the reply is not a JSON
            // object (a JSON null, for example) or complete is false. A non-200 reply fails the
            // test inside Read. Once complete, the error flag must be false, and the exception
            // text becomes the failure message.
            TestDatabase.WaitFor(() => (status = Get(browser, Api + "TaskStatus?id=" + id)).Type == JTokenType.Object && (bool)status["complete"], "task " + id);
            Assert.False((bool)status["error"], (string)status["exception"]);
        }
    }
}
