/*
 * Sets up trace-level logging, then exits quietly when no arguments are given or the process is
 * not in an app container. Otherwise it logs each argument and runs a DeployServer until Serve
 * returns. Any exception escaping these steps is logged as a warning rather than rethrown.
 */
using System;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.WinRTHelper;
using GarneVel.DeployAssistant.Server;
using GarneVel.DeployAssistant.Server.Agents;

namespace GarneVel.DeployAssistant
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                Logger.Setup("GarneVel.DeployAssistant");
                Logger.SetLevel(Logger.Level.Trace);


                if (args.Length < 1)
                {
                    return;
                }

                if (!WinRtUtil.IsInAppContainer)
                {
                    return;
                }

                foreach (var arg in args)
                {
                    Logger.Trace(arg);
                }

                // Disposing the server calls Stop, which stops the RPC server and sets its exit
                // event.
                using (var service = new DeployServer())
                {
                    service.Serve();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"{ex}");
            }
        }
    }
}
