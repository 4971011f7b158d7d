using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace CALTETIX.Modern.Utilities.Assistant.Logging
{
    /// <summary>
    /// Class writes LogEntruies to a file
    /// </summary>
    public class TraceFileLogger : ILogger
    {
        private static string LogFilePath = null;
        private static SemaphoreSlim _writeSemaphore = new SemaphoreSlim(1);
        private readonly string pathToLogDirectory;
        private ApplicationDataContainer _rootContainer;

        /// <summary>
        /// The max number of log entries to store in file.
        /// </summary>
        const int MaxNumberOfLogEntries = 1000;

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceFileLogger" /> class.
        /// </summary>
        /// <param name="pathToLogDirectory">The path to log directory.</param>
        public TraceFileLogger(string pathToLogDirectory)
        {
            // The queue holds entries that have not yet been written, with at most
            // MaxNumberOfLogEntries kept.
            LogMessages = new ConcurrentQueue<string>();
            this.pathToLogDirectory = pathToLogDirectory;

            CreateLogFile(pathToLogDirectory);
        }

        private void CreateLogFile(string pathToLogDirectory)
        {
            _rootContainer = ApplicationData.Current.LocalSettings;

            // The path is split on '/', and each non-blank segment is created as a top-level
            // settings container rather than a nested one.
            var containerNames = pathToLogDirectory.Split('/');
            if (containerNames.Any())
            {
                foreach (var name in containerNames)
                {
                    if (string.IsNullOrWhiteSpace(name) == false)
                    {
                        ApplicationData.Current.LocalSettings.CreateContainer(name, ApplicationDataCreateDisposition.Always);
                    }
                }
            }
            else
            {
                try
                {
                    // GetResults is called on an operation that has not been awaited.
                    var logFile
                         = ApplicationData.Current.LocalFolder.GetFileAsync(pathToLogDirectory).GetResults();
                    if (logFile != null)
                    {
                        logFile.DeleteAsync();
                    }
                }
                catch (Exception)
                {

                }
            }
            // The file name uses the same 12-hour timestamp pattern as TextFileLogger, prefixed
            // with LogFileNamePrefix.
            LogFilePath = Path.Combine(pathToLogDirectory, string.Format("{0}.{1}.log", LogFileNamePrefix, DateTime.Now.ToString("yy_MM_dd-hh-mm_ss")));

            // This call is not awaited, and FailIfExists makes the operation fail if the file
            // already exists.
            ApplicationData.Current.LocalFolder.CreateFileAsync(LogFilePath, CreationCollisionOption.FailIfExists);
        }

        private ConcurrentQueue<string> LogMessages { get; set; }

        /// <summary>
        /// typeof(Logger).GetType() is the runtime type object's own type, so the prefix does not
        /// name Logger.
        /// </summary>
        private string LogFileNamePrefix { get { string name = "Log." + typeof(Logger).GetType().AssemblyQualifiedName; return name; } }

        public void Log(LogSeverity severity, string message)
        {
            // Each entry is tab-separated in the order severity, 12-hour time, message, with no
            // line ending appended.
            string entry = string.Format("{0}\t\t{1}\t\t{2}", severity.ToString(), DateTime.Now.ToString("hh:mm:ss"), message);
            Log(entry);
        }

        public void Log(Exception ex, string message)
        {
            string entry = string.Format("{0}\t\t{1}\t\t{2}\t\t{3}\r\n\t\t\t\t\t\t\t\t{4}", "Exception", DateTime.Now.ToString("hh:mm:ss"), ex.GetType(), message, ex.Message);
            Log(entry);
        }

        private void Log(string text)
        {
            if (text != null)
            {
                LogMessages.Enqueue(text);
            }

            // Once more than 1000 entries are queued, the oldest ones are dropped until the count
            // is back to 1000.
            while (LogMessages.Count > MaxNumberOfLogEntries)
            {
                string dump = string.Empty;
                LogMessages.TryDequeue(out dump);
            }
        }

        /// <summary>
        /// This is an endless loop with no exit condition.
        /// </summary>
        private async Task WriteLogThread()
        {
            while (true)
            {
                // The returned operation object is compared with null rather than awaited.
                if (ApplicationData.Current.LocalFolder.CreateFileAsync(LogFilePath, CreationCollisionOption.FailIfExists) != null)
                {
                    CreateLogFile(pathToLogDirectory);
                }
                await WriteLogEntriesToFileAsync();
            }
        }

        private async Task<bool> WriteLogEntriesToFileAsync()
        {
            bool wasWritten = false;
            await _writeSemaphore.WaitAsync();

            try
            {
                if (LogFilePath != null)
                {
                    string entry = string.Empty;
                    // Each call dequeues at most one entry, so the queue drains one entry per
                    // pass.
                    LogMessages.TryDequeue(out entry);
                    if(entry != null)
                    {
                        var file = StorageFile.GetFileFromPathAsync(LogFilePath);
                        if(file != null)
                        {
                            FileIO.AppendTextAsync(file.GetResults(), entry);
                        }
                    }
                    
                }
            }
            catch (Exception)
            {
                // intentional
            }
            finally
            {
                _writeSemaphore.Release();
            }
            // The result is initialized to false and never set to true on any path.
            return wasWritten;
        }
    }
}
