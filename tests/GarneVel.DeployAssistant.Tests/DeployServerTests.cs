/*
 * Exercises the deploy server end to end through the Deployment fixture: each test starts the
 * server as a mono process, reaches it by running the packaged client stub once per request, and
 * parses the last printed line as a Response. Disposing the fixture kills the processes it started
 * and clears the runtime version key.
 */
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Setup;
using Xunit;

namespace GarneVel.DeployAssistant.Tests
{
    public class DeployServerTests
    {
        [Fact]
        public void ServesOnlyWithAnArgumentAndPackageIdentity()
        {
            using (var deployment = new Deployment())
            {
                // An empty argument, or a run without package identity, makes the server exit
                // within five seconds; the unpackaged run must not even log its start argument.
                deployment.StartServer("");
                Assert.True(deployment.ServerExits(5));
                deployment.StartServer("start", packaged: false);
                Assert.True(deployment.ServerExits(5));
                Assert.DoesNotContain("start", deployment.Log);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("122.0.2365.45")]
        [InlineData("122.0.2365.46")]
        public void DeploymentTypeIsManualSetupUntilWebView2IsNewEnoughAndAnUpgradeRuns(string webView2Version)
        {
            using (var deployment = new Deployment())
            {
                // The three cases are no key and two versions that differ by one in the last part;
                // all of them must give ManualSetup.
                Deployment.SetWebView2Version(webView2Version);
                deployment.StartServer();
                // No installer helper answers, so even a new enough runtime leaves no upgrade to run.
                Assert.Equal("ManualSetup", Response.FromJson(deployment.Response("Get-DeploymentType")).Payload);
            }
        }

        [Fact]
        public void ReportedExceptionIsKeptForTheResult()
        {
            using (var deployment = new Deployment())
            {
                Deployment.SetWebView2Version("131.0.2903.70");
                // A service stub is started before the server.
                deployment.Start(Deployment.Stub("VantageService", "VantageService.exe"), "");
                deployment.StartServer();
                var progress = new ProgressReport { Percentage = 40, StepName = "Download" }.ToJson();
                Assert.Equal("Succeed", Response.FromJson(deployment.Response("Report-Progress", progress)).ErrorDesc);
                var exception = new ExceptionReport { ExceptionMessage = "disk full", ExceptionType = "IOException" }.ToJson();
                Assert.Equal(0, Response.FromJson(deployment.Response("Report-Exception", exception)).ErrorCode);

                // Get-Result must keep the exception reported after the progress, with Succeed
                // still true, and the server then exits on its own.
                var result = SetupResult.FromJson(Response.FromJson(deployment.Response("Get-Result")).Payload);
                Assert.True(result.Succeed);
                Assert.Equal("disk full", result.LastException.ExceptionMessage);
                Assert.True(deployment.ServerExits());
            }
        }

        [Fact]
        public void NotifyExitEndsTheServerAndTheLogHoldsTheRun()
        {
            using (var deployment = new Deployment())
            {
                deployment.StartServer();
                Assert.Equal(0, Response.FromJson(deployment.Response("Notify-Exit")).ErrorCode);
                Assert.True(deployment.ServerExits());
                var log = deployment.Log;
                Assert.Contains("[Trace] [1] start", log);
                Assert.Contains("DeployAssist was notified to exit.", log);
                Assert.Contains("Exit DeployServer. RetCode: 0", log);
            }
        }

        [Fact]
        public void UnknownCommandsAreNotSupportedAndUntrustedClientsAreNotAnswered()
        {
            using (var deployment = new Deployment())
            {
                deployment.StartServer();
                var response = Response.FromJson(deployment.Response("Get-Nothing"));
                Assert.Equal(404, response.ErrorCode);
                Assert.Equal("Vantage.Setup-Get-Nothing is not supported", response.ErrorDesc);
                // An unpackaged client gets the literal text null printed instead of a response.
                Assert.Equal("null", deployment.Response("Get-DeploymentType", packaged: false));
            }
        }
    }
}
