using System;
using System.IO;

namespace Torrinex.Tests
{
    internal static class TempFolder
    {
        /// <summary>
        /// A new folder under torrinex-tests in the temporary folder; the first of a test run
        /// (the mark is the process's) removes those of earlier runs.
        /// </summary>
        public static string Create()
        {
            var root = Path.Combine(Path.GetTempPath(), "torrinex-tests");
            if (Environment.GetEnvironmentVariable("TORRINEX_TESTS_TEMP") == null)
            {
                Environment.SetEnvironmentVariable("TORRINEX_TESTS_TEMP", "1");
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }
            var path = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
