/*
 * Appends tagged, timestamped entries to log.txt at the site root, and swallows any failure so
 * that logging never throws to its callers. Error, Info and TaskMan choose the tag. Add resolves
 * the path and formats the entry, and AppendToFile serializes writes through one static lock.
 * Reset deletes the file once it is over a day old.
 */
using System;
using System.IO;
using Umbraco.Courier.Core;

namespace Torrinex.CacheHandler.Managers
{
    internal class LogManager
    {
        private static object lockObj = new object();

        internal static void Error(string msg)
        {
            Add("ERROR", msg);
        }

        internal static void Info(string msg)
        {
            Add("INFO", msg);
        }

        internal static void TaskMan(string msg)
        {
            Add("TASK", msg);
        }


        /// <summary>
        /// Writes two separate entries: the exception's full ToString text, then its stack trace on
        /// its own.
        /// </summary>
        internal static void Error(Exception ex)
        {
            Error(ex.ToString());
            Error(ex.StackTrace);
        }

        private static void Add(string type, string message)
        {
            string root = Context.Current.MapPath("~/");

            string filepath = Path.Combine(root, "log.txt");

            Add(type, message, filepath);
        }

        private static void Add(string type, string message, string logFile)
        {

            try
            {
                string NL = Environment.NewLine;

                // An entry such as "[INFO] <local time>; Deleting …" is followed by a line of
                // dashes that separates it from the next entry.
                string logMsg = '[' + type + "] " +
                    DateTime.Now + "; " +
                    message + NL + @"---------" + NL;

                AppendToFile(logFile, logMsg);
            }
            catch
            {
                //Fail
            }
        }

        public static void AppendToFile(string path, string message)
        {
            try
            {
                // The lock keeps threads in this process from interleaving their appends to the
                // same file.
                lock ( lockObj )
                {
                    File.AppendAllText(path, message);
                }
            }
            catch
            {
                //void
            }
        }


        public static void Reset()
        {



            string root = Context.Current.MapPath("~/");

            string filepath = Path.Combine(root, "log.txt");


            FileInfo fi = new FileInfo(filepath);
            if ( fi.Exists )
            {
                // Age is counted from the file's creation time, not from its last write. A file
                // created 25 hours ago is deleted, while one created 23 hours ago is kept.
                var total = DateTime.Now.Subtract(fi.CreationTime);
                if ( total.TotalHours > 24 )
                {
                    OperationManager.Attempt(() => fi.Delete(), 3, 250);
                }
            }




        }
    }


}
