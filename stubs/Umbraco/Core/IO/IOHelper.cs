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

        /// <summary>
        /// "~/x" and a relative "x" are below the site root; an absolute path stays as it is.
        /// </summary>
        public static string MapPath(string path)
        {
            if (!path.StartsWith("~") && Path.IsPathRooted(path))
                return path;
            var relative = path.TrimStart('~').TrimStart('/', '\\').Replace('\\', '/');
            return Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
