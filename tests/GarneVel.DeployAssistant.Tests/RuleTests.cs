/*
 * Checks single server rules in-process, without a full deployment: the event queue's idle
 * callback and shutdown, how a reply stream ends, cancellation when a client leaves, the service
 * readiness check, cached results and process trust, exit-code mapping, and progress filtering.
 * Several tests reach private state through reflection, either to read a result or to seed a
 * cache. Tests that set static state, such as the web view version or an event subscription, undo
 * it in a finally block. Tests that need the service answer it themselves with an `RpcServer` on
 * the service's endpoint name and stop it afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Evritra.VantageService.Utilities.CollectionUtil;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Setup;
using GarneVel.DeployAssistant.Contract;
using GarneVel.DeployAssistant.Server;
using GarneVel.DeployAssistant.Server.Agents;
using GarneVel.DeployAssistant.Server.DeployAction;
using GarneVel.DeployAssistant.Utils;
using Xunit;

namespace GarneVel.DeployAssistant.Tests
{
    public class RuleTests
    {
        [Fact]
        public void QueueCallsItsIdleActionWhileItWaits()
        {
            using (var queue = new EventDrivenQueue<string>())
            {
                var idle = 0;
                // The item arrives after about 350 ms. With a 100 ms idle interval the idle action
                // should run about three times, and the range 2 to 4 allows for timing jitter.
                new Thread(() => { Thread.Sleep(350); queue.Enqueue("item"); }).Start();
                Assert.True(queue.TryDequeue(out var item, () => idle++, 100));
                Assert.Equal("item", item);
                Assert.InRange(idle, 2, 4);
                // Once the queue is disposed, `TryDequeue` returns false instead of waiting.
                queue.Dispose();
                Assert.False(queue.TryDequeue(out _, null, 100));
            }
        }

        [Fact]
        public void ResponseWithNoTypeEndsTheRequest()
        {
            using (var queue = new EventDrivenQueue<string>())
            {
                var request = new Request { Id = Guid.NewGuid().ToString(), Contract = "Vantage.Setup", Command = "Any" }.ToJson();
                var answer = new Response { ErrorCode = 7, ErrorDesc = "thrown" }.ToJson();
                // The handler queues a progress reply, then a reply with no `Type`, then one more.
                // The request must end at the reply with no type, so the third reply is never
                // returned.
                var response = new DeployServer().HandleRequest(request, queue, (req, responses, cancel) =>
                {
                    responses.Enqueue(new Response { Type = ResponseType.Progress, Payload = "step" }.ToJson());
                    responses.Enqueue(answer);
                    responses.Enqueue(new Response { Payload = "never read" }.ToJson());
                });
                Assert.Equal(answer, response);
            }
        }

        [Fact]
        public void ServerSeesTheClientGoneAndTheRequestEndsAsCanceled()
        {
            var server = new RpcServer("RuleTests." + Guid.NewGuid());
            var errors = new List<int>();
            Assert.True(server.Start((string request, out string response, uint pid) =>
            {
                // Reports progress up to 50 times, about 50 ms apart, and stops early once
                // `ReportProgress` returns `ObjectDisposed`. That return value shows the server
                // has noticed the client is gone.
                for (var i = 0; i < 50 && !errors.Contains((int)RpcServer.RpcClientError.ObjectDisposed); i++)
                {
                    errors.Add(RpcServer.ReportProgress("step " + i));
                    Thread.Sleep(50);
                }
                response = "done";
                return true;
            }));
            try
            {
                var client = new RpcClient(GetEndpoint(server));
                // The progress callback returns 1 for every report; the test expects this to
                // cancel the call with `OperationCanceledException`.
                Assert.Throws<OperationCanceledException>(() => client.MakeRequest("go", progress => 1));
                // Waits up to 5000 ms, because the server notices the departure only on its next
                // progress report.
                SpinWait.SpinUntil(() => errors.Contains((int)RpcServer.RpcClientError.ObjectDisposed), 5000);
                Assert.Contains((int)RpcServer.RpcClientError.ObjectDisposed, errors);
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// Reads the private `_endpoint` through reflection so the client connects to the endpoint
        /// the server actually listens on.
        /// </summary>
        private static string GetEndpoint(RpcServer server) =>
            (string)typeof(RpcServer).GetField("_endpoint", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);

        [Theory]
        [InlineData(true, "3.13.42.9", false)]
        [InlineData(false, "3.13.43.0", false)]
        [InlineData(true, "3.13.43.0", true)]
        public void ServiceCountsAsInstalledOnlyWhenReadyAndNewEnough(bool isReady, string version, bool installed)
        {
            var service = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            Assert.True(service.Start((string request, out string response, uint pid) =>
            {
                response = new Response
                {
                    Payload = new DependencyContract.DependencyIsReadyResponse { IsReady = isReady, InstalledSvcVersion = version }.ToJson()
                }.ToJson();
                return true;
            }));
            try
            {
                Assert.Equal(installed, ServiceAgent.IsInstallSucceed());
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void GetResultAfterTheDeploymentEndedReturnsTheStoredResult()
        {
            Deployment.SetWebView2Version("131.0.2903.70");
            var service = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            Assert.True(service.Start((string request, out string response, uint pid) =>
            {
                response = new Response
                {
                    Payload = new DependencyContract.DependencyIsReadyResponse { IsReady = true, InstalledSvcVersion = "3.13.43.0" }.ToJson()
                }.ToJson();
                return true;
            }));
            try
            {
                // The first call runs the deployment; the second arrives after it ended and must
                // return the stored result as a `Result` reply with the same payload.
                var first = DeployCommandHandler.GetResult(null, response => { });
                var second = DeployCommandHandler.GetResult(null, response => { });
                Assert.Equal(ResponseType.Result, second.Type);
                Assert.Equal(first.Payload, second.Payload);
            }
            finally
            {
                service.Stop();
                // Resets the web view version so later tests do not inherit it.
                Deployment.SetWebView2Version(null);
            }
        }

        [Fact]
        public void TrustRecordedBeforeAProcessStartedIsNotItsTrust()
        {
            // Starts a long-lived process without `PACKAGE_FAMILY_NAME` in its environment, so it
            // has a real process id and is not trusted.
            var info = new ProcessStartInfo("sleep", "30") { UseShellExecute = false };
            info.EnvironmentVariables.Remove("PACKAGE_FAMILY_NAME");
            using (var unsigned = Process.Start(info))
            {
                try
                {
                    var cache = (ConcurrentDictionary<uint, Tuple<DateTime, bool>>)typeof(ProcessUtil)
                        .GetField("ProcTrust", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    // An earlier caller with the same id was trusted a minute ago.
                    cache[(uint)unsigned.Id] = new Tuple<DateTime, bool>(DateTime.Now.AddMinutes(-1), true);
                    Assert.False(ProcessUtil.IsTrusted((uint)unsigned.Id));
                }
                finally
                {
                    // Kills the process even when an assertion fails, so it does not keep running
                    // for 30 seconds.
                    unsigned.Kill();
                }
            }
        }

        [Fact]
        public void InstallerExitCode1223IsReportedAsCanceledByUser()
        {
            // Invokes the private completion handler directly with exit code 1223, then reads the
            // private static `_lastException` it is expected to set.
            typeof(ManualInstall).GetMethod("HandleInstallVantageSvcComplete", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new ManualInstall(), new object[] { 1223, null });
            var last = (ExceptionReport)typeof(DeployCommandHandler)
                .GetField("_lastException", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal("InstallCanceledByUser", last.ExceptionType);
        }

        [Fact]
        public void ProgressAtHundredIsNotPassedOn()
        {
            var passed = new List<string>();
            // The event passes the progress JSON as `sender`, so the listener collects that
            // string.
            EventHandler listener = (sender, args) => passed.Add((string)sender);
            DeployCommandHandler.ProgressReported += listener;
            try
            {
                DeployCommandHandler.ReportProgress(new ProgressReport { Percentage = 100, StepName = "done" }.ToJson());
                DeployCommandHandler.ReportProgress(new ProgressReport { Percentage = 99, StepName = "almost" }.ToJson());
            }
            finally
            {
                DeployCommandHandler.ProgressReported -= listener;
            }
            // Only the 99 percent report may reach listeners; the report at 100 is dropped.
            Assert.Single(passed);
            Assert.Contains("almost", passed[0]);
        }
    }
}
