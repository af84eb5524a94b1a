using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using MySql.Data.MySqlClient;
using Umbraco.Core;
using Umbraco.Core.Persistence;
using Umbraco.Core.Services;
using Umbraco.Courier.Persistence.ProviderModel;

namespace Torrinex.Tests
{
    internal static class TestDatabase
    {
        /// <summary>
        /// The tests' database (not the running site's umbraco database).
        /// </summary>
        public const string Name = "umbraco_tests";

        /// <summary>
        /// The host's context and the persistence provider on the tests' database, emptied once a
        /// test run, with the host's schema and default data.
        /// </summary>
        public static ApplicationContext Fresh()
        {
            var database = Fresh(Name);
            if (ApplicationContext.Current == null)
            {
                ApplicationContext.Current = new ApplicationContext(new DatabaseContext(database), new ServiceContext(database));
                ItemPersistenceProviderCollection.Instance.Default.ConnectionString = new ConnectionStringSettings("umbracoDbDSN", ConnectionString(Name), "MySql.Data.MySqlClient");
            }
            return ApplicationContext.Current;
        }

        /// <summary>
        /// A database of the test's own, emptied once a test run, with the schema and default data.
        /// </summary>
        public static UmbracoDatabase Fresh(string name)
        {
            Recreate(name);
            var database = new UmbracoDatabase(ConnectionString(name), "MySql.Data.MySqlClient");
            new DatabaseSchemaHelper(database).CreateDatabaseSchema();
            return database;
        }

        public static string ConnectionString(string name)
        {
            var builder = new MySqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["umbracoDbDSN"].ConnectionString) { Database = name ?? string.Empty };
            return builder.ConnectionString;
        }

        /// <summary>
        /// An enabled administrator with some apps, whose stored password is the one given.
        /// </summary>
        public static void AddUser(Database database, string login, string password)
        {
            if (database.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoUser WHERE userLogin = @0", login) > 0)
                return;
            database.Execute("INSERT INTO umbracoUser (userDisabled, userNoConsole, userType, userName, userLogin, userPassword, userEmail, userLanguage) VALUES (0, 0, 1, @0, @0, @1, @2, 'en')", login, password, login + "@example.org");
            var id = database.ExecuteScalar<int>("SELECT id FROM umbracoUser WHERE userLogin = @0", login);
            foreach (var app in new[] { "content", "media", "settings", "developer" })
                database.Execute("INSERT INTO umbracoUser2app ([user], app) VALUES (@0, @1)", id, app);
        }

        /// <summary>
        /// Waits up to 30 seconds for the condition.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(30))
                    throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Drops and creates the database once a test run; the mark is the process's, so the
        /// site domains of a run share it.
        /// </summary>
        private static void Recreate(string name)
        {
            var mark = "TORRINEX_TESTS_FRESH_" + name;
            if (Environment.GetEnvironmentVariable(mark) != null)
                return;
            using (var connection = new MySqlConnection(ConnectionString(null)))
            {
                connection.Open();
                new MySqlCommand("DROP DATABASE IF EXISTS `" + name + "`; CREATE DATABASE `" + name + "`", connection).ExecuteNonQuery();
            }
            Environment.SetEnvironmentVariable(mark, "1");
        }
    }
}
