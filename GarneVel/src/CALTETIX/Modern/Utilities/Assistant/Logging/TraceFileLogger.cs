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
        private string LogFilePath = null;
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
            Task.Run(WriteLogThread);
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
            // with LogFileNamePrefix. A relative directory lies in the local folder.
            LogFilePath = Path.Combine(ApplicationData.Current.LocalFolder.Path, pathToLogDirectory, string.Format("{0}.{1}.log", LogFileNamePrefix, DateTime.Now.ToString("yy_MM_dd-hh-mm_ss")));
            Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));

            // Waits for the file, so a failure shows here; an existing file is kept.
            ApplicationData.Current.LocalFolder.CreateFileAsync(LogFilePath, CreationCollisionOption.OpenIfExists).GetAwaiter().GetResult();
        }

        private ConcurrentQueue<string> LogMessages { get; set; }

        private string LogFileNamePrefix => "Log." + typeof(Logger).Name;

        public void Log(LogSeverity severity, string message)
        {
            // Each entry is tab-separated in the order severity, 12-hour time, message, and ends
            // the line.
            string entry = string.Format("{0}\t\t{1}\t\t{2}\r\n", severity.ToString(), DateTime.Now.ToString("hh:mm:ss"), message);
            Log(entry);
        }

        public void Log(Exception ex, string message)
        {
            string entry = string.Format("{0}\t\t{1}\t\t{2}\t\t{3}\r\n\t\t\t\t\t\t\t\t{4}", "Exception", DateTime.Now.ToString("hh:mm:ss"), ex.GetType(), message, ex.Message) + "\r\n";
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
        /// This is an endless loop with no exit condition. A log file that is gone is created
        /// again, and the loop rests while nothing is queued.
        /// </summary>
        private async Task WriteLogThread()
        {
            while (true)
            {
                if (!File.Exists(LogFilePath))
                {
                    CreateLogFile(pathToLogDirectory);
                }
                if (!await WriteLogEntriesToFileAsync())
                {
                    await Task.Delay(100);
                }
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
                        var file = await StorageFile.GetFileFromPathAsync(LogFilePath);
                        if(file != null)
                        {
                            await FileIO.AppendTextAsync(file, entry);
                            wasWritten = true;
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
            // True only when an entry was appended to the file.
            return wasWritten;
        }
    }
}
