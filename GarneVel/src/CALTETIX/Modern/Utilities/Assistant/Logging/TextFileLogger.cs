/*
 * Writes formatted log messages to a file in the app's local folder, creating the file on the
 * first write and appending to it afterwards. The public Log methods format the text with
 * MessageFormatter and start the private async Log without awaiting it. That private Log runs one
 * write at a time through a semaphore.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;

namespace CALTETIX.Modern.Utilities.Assistant.Logging
{
    /// <summary>
    /// Class writes LogEntruies to a file
    /// </summary>
    public class TextFileLogger : ILogger
    {
        public TextFileLogger(string pathToLogDirectory, string logFilePrefix)
        {
            var logFileBaseName = logFilePrefix ?? Package.Current.InstalledLocation.Name;
            // The name is Log.<prefix>.<timestamp>.log, where hh is a 12-hour clock, placed under
            // the given relative directory.
            _logFilePath = Path.Combine(pathToLogDirectory, string.Format("Log.{0}.{1}.log", logFileBaseName, DateTime.Now.ToString("yy_MM_dd-hh-mm_ss")));
        }


        public void Log(LogSeverity severity, string message)
        {
            try
            {
                var messge = MessageFormatter.GetMessage(severity, message);
                // Not awaited, so this returns before the text is written, and write failures
                // never reach the caller.
                Log(messge);
            }
            catch (Exception)
            {
            }
        }

        private async Task<bool> Log(string text)
        {
            bool isSuccess = false;
            if (text == null)
            {
                return isSuccess;
            }
            await _writeSmaphore.WaitAsync();
            try
            {
                if (_logFile == null)
                {
                    // A unique name is generated if the file already exists; if creation fails,
                    // _logFile stays null and the next call tries again.
                    _logFile = await GenerateLogFile();
                    await FileIO.WriteTextAsync(_logFile, text);
                }
                else
                {
                    await FileIO.AppendTextAsync(_logFile, text);
                }
                isSuccess = true;
            }
            catch (Exception)
            {
                // intentional
            }
            finally
            {
                _writeSmaphore.Release();
            }
            return isSuccess;
        }

        public void Log(Exception ex, string message)
        {
            var messge = MessageFormatter.GetMessage(LogSeverity.Error, message, ex);
            // A null exception yields an empty message, which still passes the null check and is
            // written.
            Log(messge);
        }

        private async Task<StorageFile> GenerateLogFile()
        {
            StorageFile storageFile = null;
            try
            {
                storageFile = await ApplicationData.Current.LocalFolder.CreateFileAsync(_logFilePath, CreationCollisionOption.GenerateUniqueName);
                _logFile = storageFile;
            }
            catch (Exception)
            { }
            return _logFile;
        }

        /// <summary>
        /// A count of one allows a single write at a time for this instance.
        /// </summary>
        readonly SemaphoreSlim _writeSmaphore = new SemaphoreSlim(1);
        readonly string _logFilePath;
        StorageFile _logFile;
    }
}
