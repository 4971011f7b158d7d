/*
 * Static logger shared by every caller in the process, writing to one fixed file path.
 */
using System;
using System.IO;

namespace Logging
{
    /// <summary>
    /// Appends one line per call to DataCollection.log beside the running program.
    /// </summary>
    public static class Logger
    {
        public enum LogSeverity
        {
            Info,
            Error
        }

        /// <summary>
        /// Serializes appends from concurrent threads so their lines do not interleave.
        /// </summary>
        private static readonly object SyncRoot = new object();

        public static string LogFile { get; } =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataCollection.log");

        public static void Log(LogSeverity severity, string message)
        {
            lock (SyncRoot)
            {
                // Each line holds the local time to milliseconds, then the severity name in
                // brackets, then the message, such as "[Error] disk full".
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{severity}] {message}{Environment.NewLine}");
            }
        }
    }
}
