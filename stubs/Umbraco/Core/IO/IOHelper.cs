// Stand-in for the CMS host: maps "~/" paths to the site's folder.
using System;
using System.IO;

namespace Umbraco.Core.IO
{
    public static class IOHelper
    {
        /// <summary>
        /// The site root: the application's base folder.
        /// </summary>
        public static string Root
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string MapPath(string path)
        {
            if (path.StartsWith(Root))
                return path;
            var relative = path.TrimStart('~').TrimStart('/', '\\').Replace('\\', '/');
            return Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
