// Stand-in for the Vantage service: serves contract Dependency, command Is-Ready, at the service's
// endpoint, answering that it is ready and its own version, until it is stopped.
using System.Reflection;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.DeployAssistant.Contract;

namespace VantageService
{
    public static class Program
    {
        public const string EndPoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        public static int Main()
        {
            if (!new RpcServer(EndPoint).Start(Handle))
            {
                return 1;
            }

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static bool Handle(string request, out string response, uint clientPid)
        {
            var req = Request.FromJson(request);
            response = (req.Contract == DependencyContract.Contract && req.Command == DependencyContract.IsReady
                ? new Response
                {
                    Payload = new DependencyContract.DependencyIsReadyResponse
                    {
                        IsReady = true,
                        InstalledSvcVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString()
                    }.ToJson()
                }
                : new Response { ErrorCode = 404, ErrorDesc = $"{req.Contract}-{req.Command} is not supported" }).ToJson();
            return true;
        }
    }
}
