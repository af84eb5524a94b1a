// Stand-in for the CMS host: creates the tables that are missing and, in a database with no
// user types yet, the default data (user types, the administrator 0, the root node, the default
// member type and media types, a language).
using System.IO;
using System.Linq;
using System.Reflection;

namespace Umbraco.Core.Persistence
{
    public class DatabaseSchemaHelper
    {
        private readonly Database _database;

        public DatabaseSchemaHelper(Database database)
        {
            _database = database;
        }

        public void CreateDatabaseSchema()
        {
            string script;
            using (var stream = typeof(DatabaseSchemaHelper).Assembly.GetManifestResourceStream("Umbraco.Core.schema.sql"))
            using (var reader = new StreamReader(stream))
            {
                script = reader.ReadToEnd();
            }

            var identity = _database.ProviderName.StartsWith("MySql")
                ? "INT NOT NULL AUTO_INCREMENT PRIMARY KEY"
                : "INTEGER PRIMARY KEY AUTOINCREMENT";
            var parts = script.Replace("{identity}", identity).Split(new[] { "-- data" }, 2, System.StringSplitOptions.None);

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
