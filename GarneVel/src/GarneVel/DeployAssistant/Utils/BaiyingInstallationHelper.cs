/*
 * Finds an install folder by probing a fixed list of uninstall registry keys in the 32-bit
 * (WOW6432Node) view, and caches the result on the first read of BaiyingInstallationPath. Keys are
 * tried in array order. Within a key, the InstallLocation value plus the baiying subfolder is
 * preferred, then the folder holding the DisplayIcon file. Null, which is also cached, means no
 * key gave an existing folder or the registry read failed.
 */
using System;
using System.IO;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;

namespace GarneVel.DeployAssistant.Utils
{
    internal class BaiyingInstallationHelper
    {
        private static string _baiyingInstallationPath;

        public static string BaiyingInstallationPath
        {
            get
            {
                // The flag, not a null test, marks the lookup as done, so a null result is cached
                // too and later reads do not touch the registry.
                if (!_hasCheckedPath)
                {
                    _baiyingInstallationPath = BaiyingInstallPath();
                    _hasCheckedPath = true;
                }

                return _baiyingInstallationPath;
            }
        }

        private static bool _hasCheckedPath;


        private static string BaiyingInstallPath()
        {
            // HistoricGUIDArray is used for scenarios 
            // where We have different guid for different version software installation
            string[] HistoricGUIDArray =
            {
                "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB000}_is1",
                "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1",
                "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1",
                "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB002}_is1"
            };

            var baseRegistryPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            try
            {
                foreach (string suffix in HistoricGUIDArray)
                {
                    using (RegistryKey rKey = Registry.LocalMachine.OpenSubKey(baseRegistryPath + "\\" + suffix))
                    {
                        if (rKey != null)
                        {
                            // 1. Getting Baiying installation path from Inno Setup Uninstall key "InstallLocation"
                            var candidatePath = rKey.GetValue("InstallLocation") as string;
                            if (!string.IsNullOrEmpty(candidatePath))
                            {
                                // The candidate is accepted only if the subfolder exists;
                                // otherwise the same key's DisplayIcon is tried.
                                candidatePath = Path.Combine(candidatePath, "baiying");
                                if (Directory.Exists(candidatePath))
                                {
                                    return candidatePath;
                                }
                            }

                            // 2. Getting Baiying installation path from Inno Setup Uninstall key "DisplayIcon"
                            candidatePath = rKey.GetValue("DisplayIcon") as string;
                            if (!string.IsNullOrEmpty(candidatePath))
                            {
                                // DisplayIcon names a file, so its parent folder is used, e.g.
                                // C:\App\app.exe gives C:\App.
                                candidatePath = Directory.GetParent(candidatePath)?.FullName;
                            }

                            // Directory.Exists returns false for null or empty input, so a key
                            // without a usable DisplayIcon moves the search on to the next key.
                            if (Directory.Exists(candidatePath))
                            {
                                return candidatePath;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(
                    "Failed to get Baiying installation path from registry. Error: " + e.Message);
            }
            return null;
        }
    }
}
