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
        private static SetupResult Result(string response) => SetupResult.FromJson(Response.FromJson(response).Payload);

        [Fact]
        public void ManualSetupInstallsWebView2AndTheService()
        {
            using (var deployment = new Deployment())
            {
                deployment.StartServer();
                var lines = deployment.Request("Get-Result");

                var steps = lines.Where(l => l.StartsWith("progress: "))
                    .Select(l => ProgressReport.FromJson(Response.FromJson(l.Substring(10)).Payload).StepName).ToList();
                Assert.Equal(new[]
                {
                    "[DeployAssistant]CopyWv2Bootstrapper", "[DeployAssistant]ExecuteWv2Bootstrapper",
                    "[DeployAssistant]ExecuteWv2BootstrapperDone", "[DeployAssistant]CopyServiceInstaller",
                    "[DeployAssistant]ExecuteServiceInstaller"
                }, steps);
                Assert.True(Result(lines.Last().Substring(10)).Succeed);
                Assert.True(deployment.ServerExits());

                Assert.Equal("131.0.2903.70", Deployment.WebView2Version());
                var isReady = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(
                    new Request { Contract = DependencyContract.Contract, Command = DependencyContract.IsReady }.ToJson());
                Assert.True(DependencyContract.DependencyIsReadyResponse.FromJson(Response.FromJson(isReady).Payload).IsReady);
            }
        }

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
                Assert.False(Directory.Exists(Path.Combine(deployment.DataHome, "Evritra/Vantage/Service")));
            }
        }

        [Fact]
        public void RunningUpgradeIsLeftToTheInstallerHelper()
        {
            using (var deployment = new Deployment())
            {
                Deployment.SetWebView2Version("131.0.2903.70");
                var helper = deployment.Start(Deployment.Stub("InstallerHelper", "Evritra.VantageService.InstallerHelper.exe"),
                    Deployment.Stub("ServiceSetup", "GarneVel.ServiceSetup.exe"));
                deployment.StartServer();

                Assert.Equal("AutoUpgrade", Response.FromJson(deployment.Response("Get-DeploymentType")).Payload);
                var lines = deployment.Request("Get-Result");
                Assert.Contains("Triggering AutoUpdate", lines.First());
                Assert.True(Result(lines.Last().Substring(10)).Succeed);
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
                var lines = deployment.Request("Get-Result", stopAfter: 1);
                Assert.StartsWith("failed: OperationCanceledException", lines.Last());

                Assert.True(deployment.ServerExits(30));
                Assert.Contains("\"errorcode\": 499", deployment.Log);
            }
        }
    }
}
