using System;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Torrinex.Tests
{
    /// <summary>
    /// A copy of the example site (its bin holding the build, its web.config on the tests' database
    /// and changed as asked), hosted by ASP.NET in an application domain of its own.
    /// </summary>
    internal sealed class Site
    {
        private Site(string root, Action<XDocument> configure)
        {
            Root = root;
            Copy(Path.Combine(RepositoryRoot, "site"), root);
            var bin = Path.Combine(root, "bin");
            Directory.CreateDirectory(bin);
            foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(dll, Path.Combine(bin, Path.GetFileName(dll)));

            var config = XDocument.Load(Path.Combine(root, "web.config"));
            config.Root.Element("connectionStrings").Element("add").SetAttributeValue("connectionString", TestDatabase.ConnectionString(TestDatabase.Name));
            configure?.Invoke(config);
            config.Save(Path.Combine(root, "web.config"));
        }

        public string Root { get; private set; }

        public static string RepositoryRoot
        {
            get
            {
                var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "Torrinex.sln")))
                    folder = folder.Parent;
                return folder.FullName;
            }
        }

        public static Site Create(string folderName = "wwwroot", Action<XDocument> configure = null)
        {
            return new Site(Path.Combine(TempFolder.Create(), folderName), configure);
        }

        public string MapPath(string relative)
        {
            return Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// An instance of the type made in an application domain that hosts the site.
        /// </summary>
        public T Create<T>() where T : SiteObject
        {
            return (T)ApplicationHost.CreateApplicationHost(typeof(T), "/", Root);
        }

        /// <summary>
        /// The site's own files, without what a run of it leaves (bin, App_Data, data, App_Code, …).
        /// </summary>
        private static void Copy(string from, string to)
        {
            var left = new[] { "bin", "App_Data", "App_Code", "App_Plugins", "data", "obj" };
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var relative = file.Substring(from.Length + 1);
                if (left.Contains(relative.Split(Path.DirectorySeparatorChar)[0]))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, relative)));
                File.Copy(file, Path.Combine(to, relative));
            }
        }
    }

    /// <summary>
    /// What a test makes in a site's application domain; it lives as long as the test run.
    /// </summary>
    public abstract class SiteObject : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
