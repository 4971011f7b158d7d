/*
 * Extends Process with its executable's full path from ProcessHelper, giving an empty string
 * instead of null.
 */
using System.Diagnostics;
using Evritra.VantageService.Utilities.ProcessUtil;

namespace GarneVel.DeployAssistant
{
    public static class ProcessExtensions
    {
        public static string ProcessPath(this Process process)
        {
            return ProcessHelper.GetProcessFullPath(process.Id) ?? string.Empty;
        }
    }
}
