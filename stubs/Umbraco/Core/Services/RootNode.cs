// Stand-in for the CMS host: the umbracoNode row of a schema entity that the host keeps in the
// database, at the root of the tree.
using System;
using Umbraco.Core.Persistence;

namespace Umbraco.Core.Services
{
    internal static class RootNode
    {
        /// <summary>
        /// Inserts the row of the key (true) or renames the one there is (false); gives its id.
        /// </summary>
        public static bool Save(Database database, Guid key, string name, Guid nodeObjectType, out int id)
        {
            id = database.ExecuteScalar<int>("SELECT id FROM umbracoNode WHERE uniqueID = @0", key);
            if (id != 0)
            {
                database.Execute("UPDATE umbracoNode SET text = @0 WHERE id = @1", name, id);
                return false;
            }
            database.Execute("INSERT INTO umbracoNode (trashed, parentID, nodeUser, level, path, sortOrder, uniqueID, text, nodeObjectType, createDate) VALUES (0, -1, 0, 1, '-1', 0, @0, @1, @2, @3)",
                key, name, nodeObjectType, DateTime.Now);
            id = database.ExecuteScalar<int>("SELECT id FROM umbracoNode WHERE uniqueID = @0", key);
            database.Execute("UPDATE umbracoNode SET path = @0 WHERE id = @1", "-1," + id, id);
            return true;
        }
    }
}
