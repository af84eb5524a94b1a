// Stand-in for the CMS host: creates the tables that are missing and, in a database with no
// user types yet, the default data (user types, the administrator 0, the root node, the default
// member type and media types, a language).
using System.IO;
using System.Linq;
using System.Reflection;
using Umbraco.Core.Persistence.SqlSyntax;

namespace Umbraco.Core.Persistence.SqlSyntax
{
    /// <summary>
    /// What the schema script needs of a database's dialect.
    /// </summary>
    public interface ISqlSyntaxProvider
    {
        string IdentityColumn { get; }
    }

    public class MySqlSyntaxProvider : ISqlSyntaxProvider
    {
        public string IdentityColumn
        {
            get { return "INT NOT NULL AUTO_INCREMENT PRIMARY KEY"; }
        }
    }

    public class SqlServerSyntaxProvider : ISqlSyntaxProvider
    {
        public string IdentityColumn
        {
            get { return "INT NOT NULL IDENTITY(1,1) PRIMARY KEY"; }
        }
    }

    /// <summary>
    /// SQL Server Compact, kept here in SQLite.
    /// </summary>
    public class SqlCeSyntaxProvider : ISqlSyntaxProvider
    {
        public string IdentityColumn
        {
            get { return "INTEGER PRIMARY KEY AUTOINCREMENT"; }
        }
    }
}

namespace Umbraco.Core.Persistence
{
    public class DatabaseSchemaHelper
    {
        private readonly Database _database;
        private readonly ISqlSyntaxProvider _syntax;

        /// <summary>
        /// Without a syntax provider the dialect follows the database's ADO.NET provider.
        /// </summary>
        public DatabaseSchemaHelper(Database database, ISqlSyntaxProvider syntax = null)
        {
            _database = database;
            _syntax = syntax ?? (database.ProviderName.StartsWith("MySql") ? (ISqlSyntaxProvider)new MySqlSyntaxProvider() : new SqlCeSyntaxProvider());
        }

        public void CreateDatabaseSchema()
        {
            string script;
            using (var stream = typeof(DatabaseSchemaHelper).Assembly.GetManifestResourceStream("Umbraco.Core.schema.sql"))
            using (var reader = new StreamReader(stream))
            {
                script = reader.ReadToEnd();
            }

            var parts = script.Replace("{identity}", _syntax.IdentityColumn).Split(new[] { "-- data" }, 2, System.StringSplitOptions.None);

            foreach (var statement in Statements(parts[0]))
                _database.Execute(statement);

            if (_database.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoUserType") == 0)
            {
                foreach (var statement in Statements(parts[1]))
                    _database.Execute(statement);
            }
        }

        private static string[] Statements(string script)
        {
            var lines = script.Split('\n').Where(l => !l.TrimStart().StartsWith("--"));
            return string.Join("\n", lines).Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }
    }
}
