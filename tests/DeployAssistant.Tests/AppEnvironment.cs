using System;
using System.IO;
using System.Linq;
using System.Threading;
using CALTETIX.Modern.Utilities.Assistant.Logging;
using Windows.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeployAssistant.Tests
{
    /// <summary>
    /// Gives this test process a package identity of its own, so the app's local folder is new.
    /// </summary>
    public static class AppEnvironment
    {
        public static readonly string FamilyName = "DeployAssistant.Tests_" + Guid.NewGuid().ToString("N");

        static AppEnvironment()
        {
            Environment.SetEnvironmentVariable("PACKAGE_FAMILY_NAME", FamilyName);
            Logger.Setup(LogSeverity.Information, "DeployAssistant", true);
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                try
                {
                    Directory.Delete(Path.GetDirectoryName(LocalFolder), true);
                }
                catch (Exception)
                {
                }
            };
        }

        public static void Ensure()
        {
        }

        public static string LocalFolder => ApplicationData.Current.LocalFolder.Path;

        /// <summary>
        /// The log file's text once it holds the marker; the logger writes in the background.
        /// </summary>
        public static string LogWith(string marker)
        {
            var text = string.Empty;
            SpinWait.SpinUntil(() =>
            {
                var file = Directory.Exists(Path.Combine(LocalFolder, "Logs"))
                    ? Directory.GetFiles(Path.Combine(LocalFolder, "Logs")).FirstOrDefault() : null;
                text = file == null ? string.Empty : ReadShared(file);
                return text.Contains(marker);
            }, 5000);
            return text;
        }

        /// <summary>
        /// Reads a file that a logger may be appending to, without denying it the write.
        /// </summary>
        public static string ReadShared(string file)
        {
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
