using System;
using System.Data.SqlServerCe;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.SqlSyntax;

namespace Torrinex.CacheHandler.Helpers
{
    /// <summary>
    /// Creates the site's database before the CMS has started: the SQL CE data file, the syntax
    /// provider of its dialect and a database with the CMS schema in it.
    /// </summary>
    internal static class UmbracoDbHelper
    {
        public static void CreateSqlCeDatabase(string connectionString)
        {
            using (var engine = new SqlCeEngine(connectionString))
            {
                engine.CreateDatabase();
            }
        }

        public static object LoadSqlCeSyntaxProvider()
        {
            return new SqlCeSyntaxProvider();
        }

        public static object LoadSqlServerSyntaxProvider()
        {
            return new SqlServerSyntaxProvider();
        }

        /// <summary>
        /// A database on the connection whose schema, with the CMS's default data, is created
        /// where missing, so that users can be inserted into it.
        /// </summary>
        public static Database GetDatabaseInstance(string connectionString, string providerName, object syntaxProvider, Version version)
        {
            var database = new UmbracoDatabase(connectionString, providerName);
            new DatabaseSchemaHelper(database, (ISqlSyntaxProvider)syntaxProvider).CreateDatabaseSchema();
            return database;
        }
    }
}
