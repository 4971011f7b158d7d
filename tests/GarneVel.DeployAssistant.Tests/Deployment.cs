/*
 * Test fixture that runs the deploy server and stub peers as separate mono processes sharing one
 * temporary data folder, given through XDG_DATA_HOME. Start sets each child's environment, with
 * PACKAGE_FAMILY_NAME set or removed to choose package identity; StartServer waits until the
 * server logs its argument; Request builds a JSON request, runs the client stub and collects its
 * output. Dispose kills the server and any mono or mono-sgen process whose environment names this
 * DataHome, then clears the runtime version key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarneVel.DeployAssistant.Tests
{
    /// <summary>
    /// Runs the deploy server and its peers as their users run them: separate mono processes,
    /// each with its own data folder, the server with package identity.
    /// </summary>
    public sealed class Deployment : IDisposable
    {
        public const string EndPoint = "DeployAssistant.E6575F1D-9E67-49D3-9B7A-2ED4F16B4B20";
        private const string Wv2Key = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        /// <summary>
        /// Five folders up from the test binaries; ServerFolder and every Stub path are built from
        /// it.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../"));
        public static readonly string ServerFolder = Path.Combine(Root, "GarneVel/src/GarneVel/bin/Debug/net48");

        /// <summary>
        /// A new GUID per instance gives each test its own data folder and log.
        /// </summary>
        public readonly string DataHome = Path.Combine(Path.GetTempPath(), "deploy-" + Guid.NewGuid());
        public string ServerExe = Path.Combine(ServerFolder, "GarneVel.DeployAssistant.exe");
        public Process Server;

        public Deployment()
        {
            Directory.CreateDirectory(DataHome);
            SetWebView2Version(null);
        }

        /// <summary>
        /// Empty until the server has written its log, so Contains checks fail instead of throwing.
        /// </summary>
        public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : string.Empty;

        public string LogFile => Path.Combine(DataHome, "Evritra/Vantage/Logs/GarneVel.DeployAssistant.log");

        public static string Stub(string project, string exe) => Path.Combine(Root, "stubs", project, "bin/Debug/net48", exe);

        public Process Start(string exe, string args, bool packaged = true)
        {
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Children keep their data under DataHome, which is how Log finds the log and Dispose
            // finds the children.
            info.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
            // Lets Mono resolve paths regardless of case and separator.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (packaged)
            {
                info.EnvironmentVariables["PACKAGE_FAMILY_NAME"] = "GarneVel.Test_1";
            }
            else
            {
                // Removed explicitly, since the child would otherwise inherit this process's
                // value.
                info.EnvironmentVariables.Remove("PACKAGE_FAMILY_NAME");
            }
            return Process.Start(info);
        }

        public void StartServer(string args = "start", bool packaged = true)
        {
            Server = Start(ServerExe, args, packaged);
            var until = DateTime.Now.AddSeconds(10);
            // Polls every 100 ms, for up to 10 seconds, for "] " plus the argument in the log,
            // stopping early if the server exits; args start waits for "] start", as in "[Trace]
            // [1] start".
            while (DateTime.Now < until && !Server.HasExited && !Log.Contains("] " + args))
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Sends one request with the packaged app's stand-in and returns what it printed.
        /// </summary>
        public List<string> Request(string command, string payload = null, bool packaged = true, int stopAfter = 0)
        {
            // Quotes in the payload get backslashes so it sits in the JSON as a string: payload
            // {"a":1} is sent as "{\"a\":1}".
            var json = "{\"id\":\"" + Guid.NewGuid() + "\",\"contract\":\"Vantage.Setup\",\"command\":\"" + command + "\"" +
                       (payload == null ? "" : ",\"payload\":\"" + payload.Replace("\"", "\\\"") + "\"") + "}";
            var client = Start(Stub("PackagedAppClient", "PackagedAppClient.exe"),
                $"{EndPoint} {Quote(json)}" + (stopAfter > 0 ? $" {stopAfter}" : ""), packaged);
            var lines = new List<string>();
            string line;
            // Reads output to the end before WaitForExit, so a full output pipe cannot stall the
            // child.
            while ((line = client.StandardOutput.ReadLine()) != null)
            {
                lines.Add(line);
            }
            client.WaitForExit();
            return lines;
        }

        private static string Quote(string arg) =>
            "\"" + Regex.Replace(arg, "(\\\\*)\"", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"") + "\"";

        public string Response(string command, string payload = null, bool packaged = true) =>
            Request(command, payload, packaged).Last().Replace("response: ", "");

        public static void SetWebView2Version(string version)
        {
            // Mono keeps a key that a process has read as it was then, so "no runtime" is no key.
            if (version == null)
            {
                Registry.LocalMachine.DeleteSubKeyTree(Wv2Key, false);
                return;
            }
            using (var key = Registry.LocalMachine.CreateSubKey(Wv2Key))
            {
                key.SetValue("pv", version);
                // Flushed so the value is stored before a server process reads it.
                key.Flush();
            }
        }

        public static string WebView2Version()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(Wv2Key))
            {
                return key?.GetValue("pv") as string;
            }
        }

        /// <summary>
        /// Runs the server from a copy of its folder and the installer folder beside it, so that
        /// a test can change what the server finds there.
        /// </summary>
        public string CopyServerLayout()
        {
            var app = Path.Combine(DataHome, "app", "net48");
            // Copies everything under the parent of ServerFolder to DataHome/app with the same
            // relative paths; the +1 skips the separator after the parent's full path.
            foreach (var file in Directory.GetFiles(Path.Combine(ServerFolder, ".."), "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(DataHome, "app", file.Substring(Path.GetFullPath(Path.Combine(ServerFolder, "..")).Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            ServerExe = Path.Combine(app, "GarneVel.DeployAssistant.exe");
            return app;
        }

        public bool ServerExits(int seconds = 10) => Server.WaitForExit(seconds * 1000);

        public void Dispose()
        {
            if (Server != null && !Server.HasExited)
            {
                Server.Kill();
            }
            // The service and helper stand-ins run from this deployment's data folder or for it.
            foreach (var process in Process.GetProcessesByName("mono").Concat(Process.GetProcessesByName("mono-sgen")))
            {
                try
                {
                    // Processes that end or cannot be read throw here and are skipped.
                    var environ = File.ReadAllText($"/proc/{process.Id}/environ");
                    if (environ.Contains(DataHome))
                    {
                        process.Kill();
                    }
                }
                catch (Exception)
                {
                }
            }
            SetWebView2Version(null);
        }
    }
}
