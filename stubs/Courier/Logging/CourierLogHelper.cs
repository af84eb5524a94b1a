// Stand-in for the deployment engine: its log, one text file under the site's App_Data/Logs.
using System;
using System.IO;
using System.Linq;

namespace Umbraco.Courier.Core.Logging
{
    public static class CourierLogHelper
    {
        private static readonly object Lock = new object();

        /// <summary>
        /// The log file; set before the first write to log elsewhere.
        /// </summary>
        public static string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Logs", "CourierTraceLog.txt");

        public static void Debug<T>(string message)
        {
            Write<T>("DEBUG", message, null);
        }

        public static void Debug<T>(Func<string> message)
        {
            Write<T>("DEBUG", message(), null);
        }

        public static void Info<T>(string message)
        {
            Write<T>("INFO", message, null);
        }

        public static void Info<T>(string format, params Func<object>[] args)
        {
            Write<T>("INFO", string.Format(format, args.Select(a => a()).ToArray()), null);
        }

        public static void Warn<T>(string message)
        {
            Write<T>("WARN", message, null);
        }

        public static void Error<T>(string message, Exception exception)
        {
            Write<T>("ERROR", message, exception);
        }

        private static void Write<T>(string level, string message, Exception exception)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss,fff} [{1}] {2} {3} - {4}{5}{6}", DateTime.Now,
                System.Threading.Thread.CurrentThread.ManagedThreadId, level, typeof(T).FullName, message,
                Environment.NewLine, exception == null ? string.Empty : exception + Environment.NewLine);
            lock (Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                File.AppendAllText(LogFile, line);
            }
        }
    }
}
