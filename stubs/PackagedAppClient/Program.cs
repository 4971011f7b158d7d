// Stand-in for the packaged app that calls the deploy server: sends one request (endpoint and
// JSON from the command line), prints each progress message and then the final response.
using System;
using Evritra.VantageService.Utilities.Contract;

namespace PackagedAppClient
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PackagedAppClient.exe ENDPOINT REQUEST-JSON [STOP-AFTER-PROGRESS-COUNT]");
                return 2;
            }

            var stopAfter = args.Length > 2 ? int.Parse(args[2]) : int.MaxValue;
            var progressCount = 0;
            try
            {
                var response = new RpcClient(args[0]).MakeRequest(args[1], progress =>
                {
                    Console.WriteLine($"progress: {progress}");
                    return ++progressCount >= stopAfter ? 1 : 0;
                });
                Console.WriteLine($"response: {response ?? "null"}");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"failed: {ex.GetType().Name}: {ex.Message}");
                return 1;
            }
        }
    }
}
