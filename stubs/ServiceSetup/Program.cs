// Stand-in for the service setup: installs the service stand-in that it carries under the
// configuration root and starts it. /VERYSILENT and /NORESTART are accepted and change nothing.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace ServiceSetup
{
    public static class Program
    {
        public static int Main()
        {
            var installFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "Vantage", "Service");
            if (Directory.Exists(installFolder))
            {
                Directory.Delete(installFolder, true);
            }

            using (var zip = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("VantageService.zip")))
            {
                zip.ExtractToDirectory(installFolder);
            }

            var service = Process.Start(new ProcessStartInfo(Path.Combine(installFolder, "VantageService.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            Console.WriteLine($"VantageService started, pid {service?.Id}");
            return service == null ? 1 : 0;
        }
    }
}
