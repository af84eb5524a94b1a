using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Torrinex.CacheHandler.Helpers
{
    /// <summary>
    /// Assembly binding redirects for the site: a requested assembly that does not load in the
    /// version asked for is resolved to the assembly of the same name in bin.
    /// </summary>
    internal static class BindingRedirects
    {
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromBin;
        }

        private static Assembly ResolveFromBin(object sender, ResolveEventArgs args)
        {
            var requested = new AssemblyName(args.Name);

            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, requested.Name, StringComparison.OrdinalIgnoreCase));
            if (loaded != null)
            {
                return loaded;
            }

            var binDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath ?? string.Empty);
            var path = Path.Combine(binDirectory, requested.Name + ".dll");
            if (!File.Exists(path))
            {
                return null;
            }

            var available = AssemblyName.GetAssemblyName(path);
            return available.Version != requested.Version ? Assembly.LoadFrom(path) : null;
        }
    }
}
