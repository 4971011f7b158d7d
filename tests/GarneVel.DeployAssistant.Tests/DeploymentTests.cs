/*
 * Drives the deploy assistant end to end through a `Deployment` fixture, which each test creates
 * and disposes. Each test prepares the machine state, starts the server, sends one command, and
 * checks the reply lines and what is left on disk or on the service endpoint. Streamed replies
 * come back as lines with a ten-character prefix; that prefix is cut off before the JSON
 * `Response` is parsed. The web view version is set before the server starts in most tests, and
 * that choice decides which deployment path the server reports.
 */
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Setup;
using GarneVel.DeployAssistant.Contract;
using Xunit;

namespace GarneVel.DeployAssistant.Tests
{
    public class DeploymentTests
    {
        /// <summary>
        /// Unwraps twice: the line is a `Response`, and its `Payload` holds the `SetupResult` JSON.
        /// </summary>
        private static SetupResult Result(string response) => SetupResult.FromJson(Response.FromJson(response).Payload);

        [Fact]
        public void ManualSetupInstallsWebView2AndTheService()
        {
            using (var deployment = new Deployment())
            {
                deployment.StartServer();
                // `Request` returns every streamed line; progress lines come first and the final
                // result is expected on the last line.
                var lines = deployment.Request("Get-Result");

                // "progress: " is exactly ten characters, so `Substring(10)` leaves only the JSON.
                var steps = lines.Where(l => l.StartsWith("progress: "))
                    .Select(l => ProgressReport.FromJson(Response.FromJson(l.Substring(10)).Payload).StepName).ToList();
                // The order matters: the web view bootstrapper is copied, run and confirmed before
                // the service installer is copied and run.
                Assert.Equal(new[]
                {
                    "[DeployAssistant]CopyWv2Bootstrapper", "[DeployAssistant]ExecuteWv2Bootstrapper",
                    "[DeployAssistant]ExecuteWv2BootstrapperDone", "[DeployAssistant]CopyServiceInstaller",
                    "[DeployAssistant]ExecuteServiceInstaller"
                }, steps);
                Assert.True(Result(lines.Last().Substring(10)).Succeed);
                Assert.True(deployment.ServerExits());

                // The version reported after the run, not one set by the test, so the bootstrapper
                // step must have installed it.
                Assert.Equal("131.0.2903.70", Deployment.WebView2Version());
                // Queries the installed service's readiness endpoint directly, so the check does
                // not depend on the server's own report.
                var isReady = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(
                    new Request { Contract = DependencyContract.Contract, Command = DependencyContract.IsReady }.ToJson());
                Assert.True(DependencyContract.DependencyIsReadyResponse.FromJson(Response.FromJson(isReady).Payload).IsReady);
            }
        }

        [Fact]
        public void MissingRootCertificatesAreInstalledFirst()
        {
            // Mono's LocalMachine Root store is this folder; the listed roots are moved aside.
            const string store = "/usr/share/.mono/certs/Trust";
            // Thumbprints of the root certificates the deployment is expected to install; store
            // files whose certificate matches one of them are taken out.
            var listed = new[] { "0563B8630D62D75ABBC8AB1E4BDFB5A899B24D43", "5FB7EE0633E259DBAD0C4C9AE6D38F1A61C7DC25",
                "A14B48D943EE0A0E40904F3CE0A4C09193515D3F", "7E04DE896A3E666D00E687D33FFAD93BE83D349E",
                "DDFB16CD4931C973A2037D3FC83A4D7D775D05E4", "843573112A3B319344E5E4ECABC9F26C7CD54D07",
                "5EEED86FA37C675230642F55C84DDBF67CD33C80" };
            // Each file's bytes are read before anything is deleted, so the finally block can
            // restore them.
            var moved = Directory.GetFiles(store, "*.cer")
                .Where(f => listed.Contains(new System.Security.Cryptography.X509Certificates.X509Certificate2(f).Thumbprint))
                .ToDictionary(f => f, File.ReadAllBytes);
            using (var deployment = new Deployment())
            {
                try
                {
                    foreach (var file in moved.Keys)
                    {
                        File.Delete(file);
                    }
                    Deployment.SetWebView2Version("131.0.2903.70");
                    // Starting this stub before the server makes the test expect `ManualSetup`
                    // rather than an upgrade.
                    deployment.Start(Deployment.Stub("VantageService", "VantageService.exe"), "");
                    deployment.StartServer();

                    Assert.Equal("ManualSetup", Response.FromJson(deployment.Response("Get-DeploymentType")).Payload);
                    var lines = deployment.Request("Get-Result");
                    // Root certificates must be handled before any other step, so the first
                    // streamed line names that step.
                    Assert.Contains("ExecuteRootCertInstaller", lines.First());
                    Assert.True(Result(lines.Last().Substring(10)).Succeed);
                    // Every deleted certificate file must have been written back by the deployment
                    // itself.
                    Assert.True(moved.Keys.All(File.Exists));
                }
                finally
                {
                    // Only files that are still missing are restored, so files the deployment
                    // rewrote are left as they are.
                    foreach (var file in moved.Where(m => !File.Exists(m.Key)))
                    {
                        File.WriteAllBytes(file.Key, file.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Covers two cases: `true` damages the signed package, `false` replaces it with an
        /// unsigned stub. Both must be rejected.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ServiceSetupThatIsNotTrustedIsNotRun(bool signed)
        {
            using (var deployment = new Deployment())
            {
                Deployment.SetWebView2Version("131.0.2903.70");
                var setup = Path.Combine(deployment.CopyServerLayout(), "Dependency.tar");
                if (signed)
                {
                    var bytes = File.ReadAllBytes(setup);
                    // XOR with 0xFF inverts every bit of one byte, so the content no longer
                    // matches its signature.
                    bytes[0x300] ^= 0xFF;
                    File.WriteAllBytes(setup, bytes);
                }
                else
                {
                    File.Copy(Deployment.Stub("ServiceSetup", "GarneVel.ServiceSetup.exe"), setup, true);
                }
                deployment.StartServer();

                var result = Result(deployment.Response("Get-Result"));
                Assert.False(result.Succeed);
                Assert.Equal("InstallerNotTrusted", result.LastException.ExceptionType);
                // A rejected installer must not have started, so no service folder may exist under
                // `DataHome`.
                Assert.False(Directory.Exists(Path.Combine(deployment.DataHome, "Evritra/Vantage/Service")));
            }
        }

        [Fact]
        public void RunningUpgradeIsLeftToTheInstallerHelper()
        {
            using (var deployment = new Deployment())
            {
                Deployment.SetWebView2Version("131.0.2903.70");
                // The helper stub is started with the setup stub's path as its argument; that
                // running process is what makes the server report `AutoUpgrade`.
                var helper = deployment.Start(Deployment.Stub("InstallerHelper", "Evritra.VantageService.InstallerHelper.exe"),
                    Deployment.Stub("ServiceSetup", "GarneVel.ServiceSetup.exe"));
                deployment.StartServer();

                Assert.Equal("AutoUpgrade", Response.FromJson(deployment.Response("Get-DeploymentType")).Payload);
                var lines = deployment.Request("Get-Result");
                Assert.Contains("Triggering AutoUpdate", lines.First());
                Assert.True(Result(lines.Last().Substring(10)).Succeed);
                // The helper must finish within 5000 ms once the server hands the upgrade over to
                // it.
                Assert.True(helper.WaitForExit(5000));
            }
        }

        [Fact]
        public void ForcedManualInstallAnswersAndEndsTheServer()
        {
            using (var deployment = new Deployment())
            {
                Deployment.SetWebView2Version("131.0.2903.70");
                deployment.Start(Deployment.Stub("VantageService", "VantageService.exe"), "");
                deployment.StartServer();

                // This command returns a single `SetupResult` reply rather than a progress stream,
                // and the server is expected to exit afterwards.
                var result = Result(deployment.Response("Force-ManualInstall"));
                Assert.True(result.Succeed);
                Assert.Null(result.LastException);
                Assert.True(deployment.ServerExits());
            }
        }

        [Fact]
        public void ClientThatGoesAwayCancelsItsRequest()
        {
            using (var deployment = new Deployment())
            {
                deployment.StartServer();
                // `stopAfter: 1` makes the client leave after the first line, so the request is
                // canceled mid-run.
                var lines = deployment.Request("Get-Result", stopAfter: 1);
                Assert.StartsWith("failed: OperationCanceledException", lines.Last());

                Assert.True(deployment.ServerExits(30));
                // The server logs the abandoned request with error code 499.
                Assert.Contains("\"errorcode\": 499", deployment.Log);
            }
        }
    }
}
