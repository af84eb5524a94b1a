using System;
using System.Diagnostics;
using System.Threading;
using MySql.Data.MySqlClient;
using Umbraco.Core;

namespace Torrinex.Tests
{
    internal static class TestDatabase
    {
        private const string FreshMark = "TORRINEX_TESTS_DATABASE_FRESH";

        /// <summary>
        /// Once a test run (the mark is the process's, so site domains share it): an empty umbraco
        /// database, then the host's schema and default data in it.
        /// </summary>
        public static ApplicationContext Fresh()
        {
            if (Environment.GetEnvironmentVariable(FreshMark) == null)
            {
                using (var connection = new MySqlConnection("Server=127.0.0.1;Port=3306;Uid=umbraco;Pwd=umbraco;SslMode=None"))
                {
                    connection.Open();
                    new MySqlCommand("DROP DATABASE IF EXISTS umbraco; CREATE DATABASE umbraco", connection).ExecuteNonQuery();
                }
                Environment.SetEnvironmentVariable(FreshMark, "1");
            }
            return ApplicationContext.EnsureContext();
        }

        /// <summary>
        /// An enabled administrator with all apps, whose stored password is the one given.
        /// </summary>
        public static void AddUser(string login, string password)
        {
            var database = Fresh().DatabaseContext.Database;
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
    }
}
