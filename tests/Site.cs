using System;
using System.IO;
using System.Xml.Linq;

namespace Torrinex.Tests
{
    /// <summary>
    /// A site folder (its bin holding the build, its web.config the tests' configuration, changed
    /// as asked) and an application domain laid out on it as ASP.NET lays out a site's.
    /// </summary>
    internal sealed class Site : IDisposable
    {
        private readonly AppDomain _domain;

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

            var setup = new AppDomainSetup { ApplicationBase = root, PrivateBinPath = "bin", ConfigurationFile = Path.Combine(root, "web.config") };
            _domain = AppDomain.CreateDomain("site", null, setup);
            _domain.SetData(".appPath", root + Path.DirectorySeparatorChar);
            _domain.SetData(".appVPath", "/");
            _domain.SetData(".appId", "site");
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
        /// An instance of the type made in the site's domain.
        /// </summary>
        public T Create<T>() where T : MarshalByRefObject
        {
            return (T)_domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        public void Dispose()
        {
            AppDomain.Unload(_domain);
        }
    }
}
