/*
 * Checks NamedPipeHelper, the singleton that connects to a pipe the test serves in the companion's
 * place. The pipe name is built from the session id, the PackageSid local setting and mypipe, so
 * each test stores a sid of its own before Initialize and opens a NamedPipeServerStream with the
 * matching name. SendMessage writes one line to the companion, and lines written back can raise
 * AppExithandle.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarneVel.DeployAssistant.IPC;
using Windows.Storage;
using Xunit;

namespace DeployAssistant.Tests
{
    public class NamedPipeTests
    {
        public NamedPipeTests() => AppEnvironment.Ensure();

        [Fact]
        public void MessagesGoToTheCompanionAndItsExitLinesEndTheApp()
        {
            ApplicationData.Current.LocalSettings.Values["PackageSid"] = "S-1-15-2-1-2-3";
            var name = $"Sessions\\{Process.GetCurrentProcess().SessionId}\\AppContainerNamedObjects\\S-1-15-2-1-2-3\\mypipe";
            using (var companion = new NamedPipeServerStream(name, PipeDirection.InOut, 1))
            {
                var exits = 0;
                // Interlocked, since the handler may run on another thread.
                NamedPipeHelper.Instance.AppExithandle += () => Interlocked.Increment(ref exits);
                NamedPipeHelper.Instance.Initialize();
                companion.WaitForConnection();
                var reader = new StreamReader(companion);
                var writer = new StreamWriter(companion) { AutoFlush = true };

                NamedPipeHelper.Instance.SendMessage("monitor_off");
                Assert.Equal("monitor_off", reader.ReadLine());

                writer.WriteLine("app_exit");
                Assert.True(SpinWait.SpinUntil(() => exits == 1, 5000));
                // After app_exit the count is 1; the unknown text and the empty line together must
                // raise it once more, without the test telling which of them did.
                writer.WriteLine("something else");
                writer.WriteLine();
                Assert.True(SpinWait.SpinUntil(() => exits == 2, 5000));
                NamedPipeHelper.Instance.Finialize();
            }
        }

        [Fact]
        public void EveryMessageSentBeforeTheCompanionListensArrives()
        {
            ApplicationData.Current.LocalSettings.Values["PackageSid"] = "S-1-15-2-4-5-6";
            var name = $"Sessions\\{Process.GetCurrentProcess().SessionId}\\AppContainerNamedObjects\\S-1-15-2-4-5-6\\mypipe";
            NamedPipeHelper.Instance.Initialize();
            // Both sends start before any server exists and must still complete within five
            // seconds of the companion connecting.
            var senders = new[] { "one", "two" }.Select(message => Task.Run(() => NamedPipeHelper.Instance.SendMessage(message))).ToArray();
            Thread.Sleep(500);
            using (var companion = new NamedPipeServerStream(name, PipeDirection.InOut, 1))
            {
                companion.WaitForConnection();
                Assert.True(Task.WaitAll(senders, 5000));
                var reader = new StreamReader(companion);
                // Sorted, since the two tasks may write in either order.
                Assert.Equal(new[] { "one", "two" }, new[] { reader.ReadLine(), reader.ReadLine() }.OrderBy(line => line));
                NamedPipeHelper.Instance.Finialize();
            }
        }

        [Fact]
        public void SendMessageReturnsWhenConnectingFails()
        {
            // With PackageSid removed, SendMessage must still return within five seconds instead
            // of blocking.
            ApplicationData.Current.LocalSettings.Values.Remove("PackageSid");
            NamedPipeHelper.Instance.Initialize();
            Assert.True(Task.Run(() => NamedPipeHelper.Instance.SendMessage("lost")).Wait(5000));
        }
    }
}
