// Stand-in for the WebView2 runtime bootstrapper: "/silent /install" registers the runtime by
// writing its own version as "pv" under the runtime's EdgeUpdate client key.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace WebView2Setup
{
    public static class Program
    {
        private const string ClientKey =
            @"HKEY_LOCAL_MACHINE\Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        public static int Main(string[] args)
        {
            if (!args.Contains("/install"))
            {
                Console.Error.WriteLine("usage: MicrosoftEdgeWebview2Setup.exe [/silent] /install");
                return 87;
            }

            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Registry.SetValue(ClientKey, "pv", version);
            Console.WriteLine($"WebView2 runtime {version} installed");
            return 0;
        }
    }
}
