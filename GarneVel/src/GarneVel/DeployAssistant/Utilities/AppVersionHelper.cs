using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace GarneVel.DeployAssistant.Utilities
{
    public static class AppVersionHelper
    {
        private static readonly Version None = new Version(0, 0);

        /// <summary>
        /// The version that the Inno Setup uninstall key of an installed app names; 0.0 when the
        /// app is not installed.
        /// </summary>
        public static Version GetVersionByAppId(string appId)
        {
            var key = $@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{appId}_is1";
            return Version.TryParse(Registry.GetValue(key, "DisplayVersion", null) as string, out var version) ? version : None;
        }

        /// <summary>
        /// The file version of a program; 0.0 when the file is missing or has none.
        /// </summary>
        public static Version GetVersionByPath(string path)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            return File.Exists(path) && Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out var version)
                ? version : None;
        }
    }
}
