using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Diagnostics;
using System.Linq;

namespace GarneVel.DeployAssistant.Server.Agents
{
    // This is a class that delegate building and sending request to communicate with the installer helper for
    // request relate to VantageService installing
    internal static class InstallerHelperAgent
    {
        /// <summary>
        /// Talks to the installer helper over RPC; the GUID identifies that endpoint and must match
        /// the helper's.
        /// </summary>
        private static readonly RpcClient RpcClient = new RpcClient("0AFD4806-1684-4413-AF9E-355CCE12611B");

        // Method to check if any upgrade in going on
        public static bool IsUpgrading()
        {
            // The process check covers a helper that is running but does not answer the RPC.
            return MakeServiceInstallerRequest("GetStatus") || IsInstallerHelperRunning();
        }

        public static bool TriggerInstall()
        {
            return MakeServiceInstallerRequest("Install");
        }

        public static bool WaitExit()
        {
            return MakeServiceInstallerRequest("WaitExit");
        }

        private static bool IsInstallerHelperRunning()
        {
            return Process.GetProcessesByName("Evritra.VantageService.InstallerHelper").Any();
        }

        // Method to build and send a request for the given command
        private static bool MakeServiceInstallerRequest(string command)
        {
            // Built by hand, so the command must contain no quote or backslash characters or the
            // JSON breaks.
            var request = "{" +
                          "\"contract\":\"VantageServiceInstall\"," +
                          "\"command\":\"" + command + "\"," +
                          "\"payload\":null" +
                          "}";

            try
            {
                var result = Response.FromJson(RpcClient.MakeRequest(request));
                LogUtil.Logger.Debug(result.ToIntentedJson());
                // Any non-zero error code, RPC failure or parse error all return false, so false
                // does not tell "no" apart from "unreachable".
                return result.ErrorCode == 0;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"{command} is failed sent to installer helper. {e.Message}");
            }
            return false;
        }
    }
}
