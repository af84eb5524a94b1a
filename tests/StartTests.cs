/*
 * Checks the pre-application start of a local site against a real site folder. When the connection
 * string names SqlClient with every value empty, the first start creates a SQL CE data file,
 * imports the users from the backoffice user files and writes a deploy-initialize marker. Later
 * starts leave that file and its users untouched. The nested LocalStart runs inside the site and
 * reports the resulting provider and users, and EmptySqlServer rewrites a site's configuration
 * before the site is created.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Torrinex.CacheHandler.Managers;
using Umbraco.Core.Persistence;
using Xunit;

namespace Torrinex.Tests
{
    public class StartTests
    {
        [Fact]
        public void A_first_local_start_creates_the_data_file_with_the_users_and_a_second_leaves_it()
        {
            var site = Site.Create("site", EmptySqlServer);
            Directory.CreateDirectory(site.MapPath("data/backoffice/users"));
            // The user file holds both a HashedPasword and a ModernHashedPasword value, and the
            // expected result shows that the start stored the HashedPasword one.
            File.WriteAllText(site.MapPath("data/backoffice/users/jane.courier"),
                "{\"Name\":\"Jane\",\"Email\":\"jane@example.org\",\"HashedPasword\":\"legacy\",\"ModernHashedPasword\":\"modern\"}");

            var start = site.Create<LocalStart>();
            // The expected string is the provider, a bar, then the email, stored password and
            // count of app rows (eight here), joined by colons as Run builds them.
            Assert.Equal("System.Data.SqlServerCe.4.0|jane@example.org:legacy:8", start.Run());
            Assert.True(Directory.Exists(site.MapPath("App_Code")));
            Assert.True(Directory.Exists(site.MapPath("App_Plugins")));
            Assert.True(File.Exists(site.MapPath("data/deploy-initialize")));

            // Deleting the marker and noting the data file's write time lets the second start
            // prove that it neither recreates the marker nor rewrites the file.
            File.Delete(site.MapPath("data/deploy-initialize"));
            var written = File.GetLastWriteTimeUtc(site.MapPath("App_Data/Umbraco.sdf"));
            // A user file added after the first start does not appear in the second result, so
            // users are read from the files only when the data file is first created.
            File.WriteAllText(site.MapPath("data/backoffice/users/joe.courier"), "{\"Name\":\"Joe\",\"Email\":\"joe@example.org\"}");

            Assert.Equal("System.Data.SqlServerCe.4.0|jane@example.org:legacy:8", site.Create<LocalStart>().Run());
            Assert.False(File.Exists(site.MapPath("data/deploy-initialize")));
            Assert.Equal(written, File.GetLastWriteTimeUtc(site.MapPath("App_Data/Umbraco.sdf")));

            // A site on a database server gets no data file and no full deploy.
            var served = Site.Create("served");
            // Start only runs the activation, because this site keeps its original connection
            // string and so has no data file to query.
            served.Create<LocalStart>().Start();
            Assert.False(File.Exists(served.MapPath("App_Data/Umbraco.sdf")));
            Assert.False(File.Exists(served.MapPath("data/deploy-initialize")));

            // The deploy-database marker creates the data file, also with no version setting.
            var marked = Site.Create("marked", config =>
            {
                EmptySqlServer(config);
                config.Root.Element("appSettings").Elements("add").Single(a => (string)a.Attribute("key") == "umbracoConfigurationStatus").Remove();
            });
            Directory.CreateDirectory(marked.MapPath("data"));
            File.WriteAllText(marked.MapPath("data/deploy-database"), string.Empty);
            // Initialize reaches the non-public ApplicationInitialized instance handler through
            // reflection, passing null for both of its arguments.
            marked.Create<LocalStart>().Initialize();
            Assert.True(File.Exists(marked.MapPath("App_Data/Umbraco.sdf")));
            Assert.True(File.Exists(marked.MapPath("data/deploy-initialize")));
        }

        /// <summary>
        /// The connection string of a new site, which the start turns to a SQL CE data file.
        /// </summary>
        internal static void EmptySqlServer(XDocument config)
        {
            // Takes the first add element under connectionStrings, and throws if there is none;
            // blanking server, database and credentials while naming SqlClient is what the start
            // treats as a new site.
            var dsn = config.Root.Element("connectionStrings").Element("add");
            dsn.SetAttributeValue("connectionString", "Server=;Database=;User ID=;Password=");
            dsn.SetAttributeValue("providerName", "System.Data.SqlClient");
        }

        /// <summary>
        /// The pre-application start of a local site; gives the connection string's provider and
        /// the users of the data file with their passwords and number of apps.
        /// </summary>
        public class LocalStart : SiteObject
        {
            /// <summary>
            /// Runs the activation first, then reads the umbracoDbDSN connection string as it
            /// stands afterwards and queries every user with an id above zero; users are joined
            /// with commas, so with no users only the provider and the bar remain.
            /// </summary>
            public string Run()
            {
                ActivationManager.Run();
                var settings = ConfigurationManager.ConnectionStrings["umbracoDbDSN"];
                var database = new Database(settings.ConnectionString, settings.ProviderName);
                var users = database.Fetch<string>("SELECT userEmail || ':' || userPassword || ':' || (SELECT COUNT(*) FROM umbracoUser2app WHERE [user] = u.id) FROM umbracoUser u WHERE id > 0");
                return settings.ProviderName + "|" + string.Join(",", users);
            }

            public void Start()
            {
                ActivationManager.Run();
            }

            public void Initialize()
            {
                typeof(ActivationManager).GetMethod("ApplicationInitialized", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(new ActivationManager(), new object[] { null, null });
            }
        }
    }
}
