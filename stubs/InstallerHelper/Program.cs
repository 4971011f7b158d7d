// Stand-in for the service's installer helper: started with the path of a service setup, it has
// an upgrade to apply. It serves contract VantageServiceInstall: GetStatus answers 0 while the
// upgrade is pending or running, Install runs the setup, WaitExit answers once the setup is done
// and then the helper exits.
using System;
using System.Diagnostics;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;

namespace InstallerHelper
{
    public static class Program
    {
        public const string EndPoint = "0AFD4806-1684-4413-AF9E-355CCE12611B";

        private static string _setupPath;
        private static Process _setup;
        private static readonly ManualResetEvent Exit = new ManualResetEvent(false);

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Evritra.VantageService.InstallerHelper.exe SERVICE-SETUP-PATH");
                return 87;
            }

            _setupPath = System.IO.Path.GetFullPath(args[0]);
            if (!new RpcServer(EndPoint).Start(Handle))
            {
                return 1;
            }

            Exit.WaitOne();
            Thread.Sleep(300);
            return 0;
        }

        private static bool Handle(string request, out string response, uint clientPid)
        {
            var req = Request.FromJson(request);
            var result = new Response();
            switch (req.Contract == "VantageServiceInstall" ? req.Command : null)
            {
                case "GetStatus":
                    result.ErrorCode = _setup == null || !_setup.HasExited ? 0 : 1;
                    break;
                case "Install":
                    _setup = _setup ?? Process.Start(new ProcessStartInfo(_setupPath, "/VERYSILENT /NORESTART") { UseShellExecute = false });
                    break;
                case "WaitExit":
                    _setup?.WaitForExit();
                    result.ErrorCode = _setup?.ExitCode ?? 1;
                    Exit.Set();
                    break;
                default:
                    result.ErrorCode = 404;
                    result.ErrorDesc = $"{req.Contract}-{req.Command} is not supported";
                    break;
            }

            response = result.ToJson();
            return true;
        }
    }
}
