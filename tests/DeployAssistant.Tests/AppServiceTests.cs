/*
 * Tests the app service channel between this process and a host opened under the test package
 * family name. The static constructor opens the host, initializes the shared AppServiceHelper
 * singleton and waits up to five seconds for it to be ready, so tests start connected. Each test
 * registers a handler or sends through the static helpers, then reads the host side from the reply
 * task or from the Host.Received queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AppService;
using GarneVel.DeployAssistant;
using GarneVel.DeployAssistant.IPC;
using GarneVel.DeployAssistant.LibraryUpgrade;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Xunit;

namespace DeployAssistant.Tests
{
    public class AppServiceTests
    {
        private static readonly AppServiceHost Host;

        static AppServiceTests()
        {
            // Ensure does nothing itself; calling it runs AppEnvironment's static constructor,
            // which sets the package family name before the host is opened with it.
            AppEnvironment.Ensure();
            Host = AppServiceHost.Open(Constants.APP_SERVICE_NAME, AppEnvironment.FamilyName);
            AppServiceHelper.Instance.Initialize();
            SpinWait.SpinUntil(() => AppServiceHelper.Instance.AppServiceReady, 5000);
        }

        [Fact]
        public void RequestFromTheHostReachesItsHandlerAndTheReplyGoesBack()
        {
            Assert.True(AppServiceHelper.Instance.AppServiceReady);
            object received = null;
            AppServiceHelper.Instance.RegisterHandler("RQ_CHECK_INFO", async (request, parameter) =>
            {
                received = parameter;
                await RequestAndResponse.ResponseEx(request, new Dictionary<string, string> { { "RQ_CHECK_INFO", "\"Show\"" } });
            });

            // The extra OTHER pair checks that the handler is picked by key and gets only that
            // key's value, and that the reply holds just the pair the handler wrote.
            var reply = Host.SendRequestAsync(new ValueSet { { "RQ_CHECK_INFO", "{\"isPst\":true}" }, { "OTHER", "x" } });

            Assert.True(reply.Wait(5000));
            Assert.Equal("{\"isPst\":true}", received);
            Assert.Equal("\"Show\"", reply.Result["RQ_CHECK_INFO"]);
            Assert.Single(reply.Result);
        }

        [Fact]
        public void RequestsAndRepliesWithManyPairsKeepEveryPair()
        {
            var pairs = Enumerable.Range(0, 500).ToDictionary(i => "PAIR" + i, i => i.ToString());
            AppServiceHelper.Instance.RegisterHandler("RQ_MANY", async (request, parameter) => await RequestAndResponse.ResponseEx(request, pairs));

            var reply = Host.SendRequestAsync(new ValueSet { { "RQ_MANY", "x" } });
            Assert.True(reply.Wait(5000));
            Assert.Equal(pairs.Count, reply.Result.Count);

            Assert.True(RequestAndResponse.RequestEx(pairs).Wait(5000));
            Assert.True(Host.Received.TryTake(out var message, 5000));
            Assert.Equal(pairs.Count, message.Count);
        }

        [Fact]
        public void InstallStateMessagesReachTheHost()
        {
            InstallStateHelper.SendInstallingMessage();
            InstallStateHelper.SendInstalledMessage();
            InstallStateHelper.SendInValidMessage();
            InstallStateHelper.SendNotActionMessage();

            var words = new List<object>();
            for (var i = 0; i < 4 && Host.Received.TryTake(out var message, 5000); i++)
            {
                words.Add(message["LIBRARY_UPGRADE"]);
            }
            // Sorted so arrival order does not matter; the loop stops at the first message still
            // missing after five seconds, which then shows up as a shorter list.
            Assert.Equal(new[] { "installed", "installing", "invalid", "notaction" }, words.ConvertAll(w => (string)w).OrderBy(w => w));
        }
    }
}
