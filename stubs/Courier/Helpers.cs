// Stand-in for the deployment engine: its helpers (file names, type scan, logging, timing) and
// the extension methods that the project calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Umbraco.Courier.Core.Logging;

namespace Umbraco.Courier.Core.Helpers
{
    public static class IO
    {
        /// <summary>
        /// Characters that a file name cannot hold become '_'.
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
    }

    /// <summary>
    /// Finds the classes of the site's assemblies (the loaded ones and those in bin).
    /// </summary>
    public static class TypeFinder
    {
        private static List<Assembly> _assemblies;

        public static List<Type> FindClassesOfType<T>(bool onlyConcreteClasses)
        {
            return FindClassesOfType<T>(onlyConcreteClasses, true).ToList();
        }

        public static IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses, bool includeNonPublic)
        {
            return Assemblies().SelectMany(LoadableTypes)
                .Where(t => t.IsClass && typeof(T).IsAssignableFrom(t) && (!onlyConcreteClasses || !t.IsAbstract) && (includeNonPublic || t.IsPublic))
                .ToList();
        }

        private static IEnumerable<Assembly> Assemblies()
        {
            if (_assemblies == null)
            {
                var bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath ?? string.Empty);
                foreach (var file in Directory.GetFiles(bin, "*.dll"))
                {
                    try
                    {
                        Assembly.Load(AssemblyName.GetAssemblyName(file));
                    }
                    catch (Exception)
                    {
                        // not a loadable assembly
                    }
                }
                _assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();
            }
            return _assemblies;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
    }

    public static class Logging
    {
        public static void _Debug(string message)
        {
            CourierLogHelper.Debug<Item>(message);
        }

        public static void _Error(string message)
        {
            CourierLogHelper.Error<Item>(message, null);
        }
    }

    /// <summary>
    /// Logs how long the block took.
    /// </summary>
    public class Bench : IDisposable
    {
        private readonly string _name;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public Bench(string name)
        {
            _name = name;
        }

        public void Dispose()
        {
            CourierLogHelper.Debug<Bench>(string.Format("{0} took {1} ms", _name, _watch.ElapsedMilliseconds));
        }
    }

    public static class StringExtensions
    {
        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
        {
            var index = value.IndexOf(oldValue, comparison);
            while (index >= 0)
            {
                value = value.Substring(0, index) + newValue + value.Substring(index + oldValue.Length);
                index = value.IndexOf(oldValue, index + newValue.Length, comparison);
            }
            return value;
        }
    }

    public static class EnumerableExtensions
    {
        public static IEnumerable<IEnumerable<T>> InGroupsOf<T>(this IEnumerable<T> items, int size)
        {
            var list = items.ToList();
            for (var i = 0; i < list.Count; i += size)
                yield return list.Skip(i).Take(size);
        }
    }
}

namespace Umbraco.Courier.Core.Diagnostics
{
    public static class CourierBenchmark
    {
        public static IDisposable TraceDuration<T>(string startMessage)
        {
            return TraceDuration<T>(startMessage, "Completed: " + startMessage);
        }

        public static IDisposable TraceDuration<T>(string startMessage, string completeMessage)
        {
            return TraceDuration<T>(() => startMessage, () => completeMessage);
        }

        public static IDisposable TraceDuration<T>(Func<string> startMessage, Func<string> completeMessage)
        {
            CourierLogHelper.Info<T>(startMessage());
            return new Timer<T>(completeMessage);
        }

        private class Timer<T> : IDisposable
        {
            private readonly Func<string> _completeMessage;
            private readonly Stopwatch _watch = Stopwatch.StartNew();

            public Timer(Func<string> completeMessage)
            {
                _completeMessage = completeMessage;
            }

            public void Dispose()
            {
                CourierLogHelper.Info<T>(string.Format("{0} ({1} ms)", _completeMessage(), _watch.ElapsedMilliseconds));
            }
        }
    }
}

namespace Umbraco.Courier.Core.Diagnostics.Logging
{
    public class RevisionLog
    {
        private static readonly RevisionLog Singleton = new RevisionLog();

        public static RevisionLog Instance
        {
            get { return Singleton; }
        }

        public void Error(object sender, string category, string message)
        {
            CourierLogHelper.Warn<RevisionLog>(string.Format("{0} [{1}] {2}", sender, category, message));
        }
    }
}

namespace Umbraco.Courier.Core.Common.Extensions
{
    public static class ObjectExtensions
    {
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Runs the action on the thread pool after the delay.
        /// </summary>
        public static Task DelayFor(this Action action, TimeSpan delay)
        {
            return Task.Delay(delay).ContinueWith(_ => action());
        }
    }
}

namespace Umbraco.Courier.Core.Extensions
{
    using System.Security.Cryptography;
    using System.Text;

    public static class StringExtensions
    {
        /// <summary>
        /// A Guid string as it is; any other string gives the Guid of its MD5 hash.
        /// </summary>
        public static Guid ToGuid(this string value)
        {
            Guid guid;
            if (Guid.TryParse(value, out guid))
                return guid;
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The innermost exception below reflection and aggregate wrappers.
        /// </summary>
        public static Exception GetFirstRealException(this Exception exception)
        {
            while ((exception is TargetInvocationException || exception is AggregateException) && exception.InnerException != null)
                exception = exception.InnerException;
            return exception;
        }
    }
}
