using System.IO;
using System.Text.RegularExpressions;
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
            Assert.Matches(new Regex(@"^Time: \w+ \d\d \d\d:\d\d:\d\d:\d{3} Severity: Information Message: logger job\r$", RegexOptions.Multiline), log);
        }

        [Fact]
        public void MessagesBelowTheThresholdOrWithLoggingOffAreNotWritten()
        {
            try
            {
                Logger.Setup(LogSeverity.Warning, "DeployAssistant", true);
                Logger.Log(LogSeverity.Information, "below threshold");
                Logger.Setup(LogSeverity.Information, "DeployAssistant", false);
                Logger.Log(LogSeverity.Critical, "logging off");
            }
            finally
            {
                Logger.Setup(LogSeverity.Information, "DeployAssistant", true);
            }
            Logger.Log(LogSeverity.Warning, "threshold marker");

            var log = AppEnvironment.LogWith("threshold marker");
            Assert.DoesNotContain("below threshold", log);
            Assert.DoesNotContain("logging off", log);
        }
    }
}
