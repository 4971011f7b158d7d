using System;
using System.Linq;
using Windows.Storage;

namespace CALTETIX.Modern.Utilities.Assistant.Logging
{
    /// <summary>
    /// Class creates the default log path into a container to be used for the log file
    /// </summary>
    internal static class LogPath
    {
        private static ApplicationDataContainer _rootContainer;
        private static string DefaultLogPath;

        /// <summary>
        /// Creates and returns the default log path as string
        /// </summary>
        public static string defaulPath()
        {
            ApplicationDataContainer logContainer=null;
            _rootContainer = ApplicationData.Current.LocalSettings;
            DefaultLogPath = ApplicationData.Current.LocalFolder.Path + "\\" + "Logs";

            // The path is split on both separators, so each folder becomes a container.
            var containerNames = DefaultLogPath.Split('\\', '/');

            if (containerNames.Any())
            {
                logContainer = _rootContainer;
                foreach (var name in containerNames)
                {
                    if (string.IsNullOrWhiteSpace(name) == false)
                    {
                        // Each non-blank segment becomes a nested settings container under the
                        // previous one; Always reuses an existing container rather than failing.
                        logContainer = logContainer.CreateContainer(name,ApplicationDataCreateDisposition.Always); 
                    }
                }
            }
            // Only the string is returned; no folder is created on disk here.
            return DefaultLogPath;
        }
    }
}
