/*
 * Checks the static Logger, set up by AppEnvironment, and TraceFileLogger by reading the files
 * they write under the per-run local folder. Writing happens in the background, so each test logs
 * a unique marker and waits for it, through LogWith or SpinWait, before asserting, and looks only
 * for its own text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CALTETIX.Modern.Utilities.Assistant.Logging;
using Xunit;

namespace DeployAssistant.Tests
{
    public class LoggerTests
    {
        public LoggerTests() => AppEnvironment.Ensure();

        [Fact]
        public void LogIsWrittenInTheLocalFolderInTheFormattersFormat()
        {
            Logger.Log(LogSeverity.Information, "logger job");

            var log = AppEnvironment.LogWith("logger job");
            var file = Directory.GetFiles(Path.Combine(AppEnvironment.LocalFolder, "Logs"))[0];
            Assert.Matches(@"^Log\.DeployAssistant\.\d\d_\d\d_\d\d-\d\d-\d\d_\d\d\.log$", Path.GetFileName(file));
            // Multiline lets ^ and $ match each line, and the \r before $ requires each line to
            // end in CRLF.
            Assert.Matches(new Regex(@"^Time: \w+ \d\d \d\d:\d\d:\d\d:\d{3} Severity: Information Message: logger job\r$", RegexOptions.Multiline), log);
        }

        [Fact]
        public void MessagesBelowTheThresholdOrWithLoggingOffAreNotWritten()
        {
            try
            {
                // Setup changes the one shared logger, so the finally puts back AppEnvironment's
                // setting even if a call throws.
                Logger.Setup(LogSeverity.Warning, "DeployAssistant", true);
                Logger.Log(LogSeverity.Information, "below threshold");
                Logger.Setup(LogSeverity.Information, "DeployAssistant", false);
                Logger.Log(LogSeverity.Critical, "logging off");
            }
            finally
            {
                Logger.Setup(LogSeverity.Information, "DeployAssistant", true);
            }
            // Logged after restoring; once it arrives, the test looks for the two earlier texts
            // and expects neither.
            Logger.Log(LogSeverity.Warning, "threshold marker");

            var log = AppEnvironment.LogWith("threshold marker");
            Assert.DoesNotContain("below threshold", log);
            Assert.DoesNotContain("logging off", log);
        }

        [Fact]
        public void ExceptionIsLoggedWithItsTypeMessageAndStack()
        {
            Exception thrown;
            try
            {
                throw new InvalidOperationException("broken state");
            }
            catch (Exception e)
            {
                thrown = e;
            }
            Logger.Log(thrown, "exception marker");

            var log = AppEnvironment.LogWith("exception marker");
            Assert.Contains("Exception: System.InvalidOperationException: broken state Stack: " + thrown.StackTrace, log);
        }

        [Fact]
        public void TraceLoggerWritesEachEntryOnItsOwnLineInOneFile()
        {
            var logger = new TraceFileLogger("TraceLogs");
            logger.Log(LogSeverity.Information, "first entry");
            logger.Log(LogSeverity.Warning, "second entry");

            var folder = Path.Combine(AppEnvironment.LocalFolder, "TraceLogs");
            Assert.True(SpinWait.SpinUntil(() => Directory.Exists(folder)
                && Directory.GetFiles(folder).Any(f => AppEnvironment.ReadShared(f).Contains("second entry")), 5000));
            // The writer goes on running; it must keep to the one file.
            Thread.Sleep(1500);
            // Single fails if the still-running writer opened a second file during the wait.
            var file = Assert.Single(Directory.GetFiles(folder));
            // The message is the last tab-separated field, so both entries must sit on separate
            // lines, in the order logged.
            Assert.Equal(new[] { "first entry", "second entry" }, File.ReadAllLines(file).Select(line => line.Split('\t').Last()));
        }
    }
}
