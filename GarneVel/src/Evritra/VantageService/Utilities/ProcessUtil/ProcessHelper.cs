using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    public static class ProcessHelper
    {
        /// <summary>
        /// The full path of the program that a process runs, or null when it cannot be read. For a
        /// managed program run by mono this is the program's .exe, not mono itself.
        /// </summary>
        public static string GetProcessFullPath(long pid)
        {
            try
            {
                var path = Process.GetProcessById((int)pid).MainModule?.FileName;
                var cmdline = $"/proc/{pid}/cmdline";
                if (path != null && Path.GetFileName(path).StartsWith("mono") && File.Exists(cmdline))
                {
                    var program = File.ReadAllText(cmdline).Split('\0')
                        .FirstOrDefault(arg => arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    return program == null ? path : Path.GetFullPath(program);
                }
                return path;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
