// Stand-in for the CMS host: maps "~/" paths to the site's folder.
using System;
using System.IO;
using System.Web.Hosting;

namespace Umbraco.Core.IO
{
    public static class IOHelper
    {
        /// <summary>
        /// The site root is the hosting environment's physical path, else the application's base folder.
        /// </summary>
        public static string Root
        {
            get { return HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory; }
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
