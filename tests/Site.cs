using System;
using System.IO;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Torrinex.Tests
{
    /// <summary>
    /// A site folder (its bin holding the build, its web.config the tests' configuration, changed
    /// as asked), hosted by ASP.NET in an application domain of its own.
    /// </summary>
    internal sealed class Site : IDisposable
    {
        private Site(string root, Action<XDocument> configure)
        {
            Root = root;
            var bin = Path.Combine(root, "bin");
            Directory.CreateDirectory(bin);
            foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(dll, Path.Combine(bin, Path.GetFileName(dll)));

            var config = XDocument.Load(typeof(Site).Assembly.Location + ".config");
            configure?.Invoke(config);
            config.Save(Path.Combine(root, "web.config"));
        }

        public string Root { get; private set; }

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
        public T Create<T>() where T : MarshalByRefObject
        {
            return (T)ApplicationHost.CreateApplicationHost(typeof(T), "/", Root);
        }

        public void Dispose()
        {
        }
    }
}
