using System;
using System.IO;

namespace Util
{
    /// <summary>
    /// Appends dated lines to the day's log files in the Log folder beside the program.
    /// </summary>
    public static class LogFile
    {
        private static readonly object locker = new object();

        public static void WriteLogMessage(string message)
        {
            Write("", message);
        }

        public static void WriteErrorLogMessage(string message)
        {
            Write("Error_", message);
        }

        internal static void Write(string prefix, string message)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                lock (locker)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, prefix + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
                // A log that cannot be written never stops a charge.
            }
        }
    }
}
