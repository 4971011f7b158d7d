using System;
using System.IO;

namespace Evritra.VantageService.Utilities.LogUtil
{
    /// <summary>
    /// Writes one line per message to Logs\[name].log under the configuration root; messages
    /// below the level set are left out.
    /// </summary>
    public static class Logger
    {
        public enum Level
        {
            Trace,
            Debug,
            Info,
            Warn,
            Error
        }

        private static readonly object SyncRoot = new object();
        private static Level _level = Level.Info;
        private static string _logFile;

        public static void Setup(string name)
        {
            var folder = Path.Combine(VantageConfigUtil.ConfigurationRoot, "Logs");
            Directory.CreateDirectory(folder);
            _logFile = Path.Combine(folder, name + ".log");
        }

        public static void SetLevel(Level level) => _level = level;

        public static void Trace(string message) => Write(Level.Trace, message);

        public static void Debug(string message) => Write(Level.Debug, message);

        public static void Info(string message) => Write(Level.Info, message);

        public static void Warn(string message) => Write(Level.Warn, message);

        public static void Error(string message) => Write(Level.Error, message);

        /// <summary>
        /// Null when debug output is off, so callers build their message only when it is written.
        /// </summary>
        public static Action<string> Debug() => _level <= Level.Debug ? Debug : (Action<string>)null;

        private static void Write(Level level, string message)
        {
            if (level < _level || _logFile == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                File.AppendAllText(_logFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{System.Threading.Thread.CurrentThread.ManagedThreadId}] {message}{Environment.NewLine}");
            }
        }
    }
}
