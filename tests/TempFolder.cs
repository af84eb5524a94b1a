using System;
using System.IO;

namespace Torrinex.Tests
{
    internal static class TempFolder
    {
        public static string Create()
        {
            var path = Path.Combine(Path.GetTempPath(), "torrinex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
