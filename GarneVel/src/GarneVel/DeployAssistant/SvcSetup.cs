/*
 * Installs or keeps the service packaged in a cab. It copies the first file matching
 * VantageService.*.cab into a temp folder and unpacks it. It then compares the version in the
 * cab's file name with the file version of the registered service's executable, which it finds
 * through the service's ImagePath registry value. If an equal or newer service is registered and
 * its folder still holds the installer helper, it only makes sure the service runs and reports
 * that folder. Otherwise it stops the service, kills processes running from the config or install
 * folders, and copies the unpacked files into a per-version folder. Add-in cabs are unpacked the
 * same way, and their inner files are renamed to .7z. Many helpers catch and log their own
 * exceptions; ExtractServiceCab, CopyAll and the version parsing do not, so their failures reach
 * the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.CabUtil;
using Evritra.VantageService.Utilities.FileSystemUtil;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;

namespace GarneVel.DeployAssistant
{
    public static class SvcSetup
    {
        /// <summary>
        /// Used both for ServiceController lookups and as the key name under
        /// SYSTEM\CurrentControlSet\Services where ImagePath is read.
        /// </summary>
        private const string VantageServiceName = "GarneVelService";
        /// <summary>
        /// TryKillAllVantageProcesses kills any process whose executable path starts with this
        /// folder or with VantageServiceInstallFolder.
        /// </summary>
        private static readonly string VantageConfigFolder = VantageConfigUtil.ServiceConfigRoot;

        /// <summary>
        /// Ends with a backslash, so the prefix test in TryKillAllVantageProcesses matches only
        /// paths inside this folder, not a sibling folder whose name merely begins the same way.
        /// </summary>
        private static readonly string VantageServiceInstallFolder =
            string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "\\Evritra\\VantageService\\");

        /// <summary>
        /// Returns true on both paths; failures throw instead: no matching cab, a failed unpack, or
        /// a version string that Version cannot parse. On return svcInstallPath names the folder
        /// expected to contain the installer helper: either the existing service's folder or the
        /// new per-version folder. The cab is unpacked under extractTmpPath\service even when the
        /// installed version is kept.
        /// </summary>
        public static bool ExtractServiceCab(string path, string extractTmpPath, string vantageServiceInstallFolder, ref string svcInstallPath)
        {
            // Takes the first match in the order Directory.GetFiles returns; with no match,
            // ElementAt throws ArgumentOutOfRangeException.
            var fileCab = Directory.GetFiles(path, "VantageService.*.cab").ElementAt(0);
            var sourceFile = extractTmpPath + "\\service.cab";
            fileCab.StreamingCopy(sourceFile);

            var extractFolder = extractTmpPath + "\\service";
            if (!ExtractCabPackage(sourceFile, extractFolder))
            {
                throw new Exception("Extracting vantage service failed");
            }

            // The version comes from the file name, e.g. VantageService.3.8.12.0.cab gives
            // 3.8.12.0.
            var cabServiceVersion = ExtractVersionFromCabName(fileCab);

            if (IsVantageServiceExisted() && new Version(GetVanSvcVersion()) >= new Version(cabServiceVersion))
            {
                StartVantageServiceIfStopped();

                //when the cab is same version, check component depends service folder exist, if not ,copy to install again,if exists ,use the path to run install helper
                svcInstallPath = GetServiceImagePath(VantageServiceName);

                // If the helper is missing, the folder just read into svcInstallPath, possibly
                // null, is replaced by distFolder below, and the code falls through to a full
                // reinstall.
                if (File.Exists(svcInstallPath + "\\Evritra.VantageService.InstallerHelper.exe"))
                {
                    LogUtil.Logger.Info("A higher or equivalent version of GarneVelService has already been installed.");
                    return true;
                }
            }

            // Stops the service and kills processes from its folders before copying, so the files
            // being overwritten are not held by running executables.
            TryKillAllVantageProcesses();

            var installFolderPath = vantageServiceInstallFolder + "\\Evritra\\VantageService";
            SystemSecureFolder.CreateFolder(installFolderPath);

            // Each version gets its own subfolder, for example
            // ...\Evritra\VantageService\3.8.12.0.
            var distFolder = installFolderPath + "\\" + cabServiceVersion;
            // CopyAll overwrites same-named files and leaves other files already in distFolder in
            // place, so reinstalling one version merges into its old folder.
            CopyAll(extractFolder, distFolder);

            svcInstallPath = distFolder;
            return true;
        }

        /// <summary>
        /// Deletes any earlier destination first, so the folder ends up holding only this cab's
        /// contents. Returns Cab.UnPack's result, or false after logging when any step throws.
        /// </summary>
        public static bool ExtractCabPackage(string sourcePath, string destinationPath)
        {
            try
            {
                if (Directory.Exists(destinationPath))
                {
                    Directory.Delete(destinationPath, true);
                }

                SystemSecureFolder.CreateFolder(destinationPath);

                using (var cab = new Cab(sourcePath))
                {
                    return cab.UnPack(destinationPath);
                }
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error("Fail to extract package from the " + sourcePath + " to " + destinationPath + ":" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Unpacks the first Addins.*.cab in path into distFolder\Addins. Any failure, including no
        /// matching cab and the throw below, is caught here, logged as a warning, and reported as
        /// false.
        /// </summary>
        public static bool ExtractAddinCab(string path, string distFolder)
        {
            try
            {
                var addinsCab = Directory.GetFiles(path, "Addins.*.cab").ElementAt(0);
                var sourceFile = distFolder + "\\addins.cab";
                addinsCab.StreamingCopy(sourceFile);
                var extractFolder = distFolder + "\\Addins";
                if (!ExtractCabPackage(sourceFile, extractFolder))
                {
                    throw new Exception("Extracting Addins failed");
                }

                // rename addins from *.cab to *.7z
                foreach (var cab in Directory.GetFiles(extractFolder))
                {
                    // For example ...\Addins\Foo.cab is renamed to ...\Addins\Foo.7z.
                    File.Move(cab, cab.Replace(".cab", ".7z"));
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops the service first. It then walks every process except the current one and kills
        /// those whose executable path starts with either folder, waiting up to one second for each
        /// to exit. A path that cannot be read comes back empty from ProcessPath and never matches.
        /// A failure to kill one process is ignored; any other exception ends the loop and is
        /// logged.
        /// </summary>
        public static void TryKillAllVantageProcesses()
        {
            try
            {
                StopService(VantageServiceName);
                var processes = Process.GetProcesses();
                foreach (var process in processes)
                {
                    // Without this skip, the installer would kill itself when run from one of the
                    // matched folders.
                    if (process.Id.Equals(Process.GetCurrentProcess().Id))
                    {
                        continue;
                    }

                    var processFullPath = process.ProcessPath();
                    if (!processFullPath.StartsWith(VantageConfigFolder, StringComparison.InvariantCultureIgnoreCase) &&
                        !processFullPath.StartsWith(VantageServiceInstallFolder, StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    try
                    {
                        process.Kill();
                        // The one-second bound means a process that does not exit delays the loop
                        // by about a second and no more.
                        process.WaitForExit(1000);
                    }
                    catch
                    {
                        //if kill failed, just ignore it, do not care about it
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }
        }

        /// <summary>
        /// Requests a stop unless the service is already stopped or stopping, then waits up to ten
        /// seconds for Stopped. A missing service, a refused stop or a timeout all end in an info
        /// log, and the caller carries on either way.
        /// </summary>
        private static void StopService(string serviceName)
        {
            LogUtil.Logger.Info($"StopService({serviceName})");
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped &&
                        service.Status != ServiceControllerStatus.StopPending)
                    {
                        service.Stop();
                    }

                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Exception while StopService. ErrMsg: {ex.Message}");
            }
        }

        /// <summary>
        /// Recursively copies the unpacked tree into dist, creating folders as needed and
        /// overwriting same-named files.
        /// </summary>
        private static void CopyAll(string tmpExtracted, string dist)
        {
            var extractedFd = new DirectoryInfo(tmpExtracted);
            var distFd = new DirectoryInfo(dist);
            CopyAll(extractedFd, distFd);
        }

        private static void CopyAll(DirectoryInfo from, DirectoryInfo to)
        {
            if (!Directory.Exists(to.FullName))
            {
                Directory.CreateDirectory(to.FullName);
            }

            foreach (var file in from.GetFiles())
            {
                file.CopyTo(Path.Combine(to.FullName, file.Name), true);
            }

            foreach (var sourceSubdir in from.GetDirectories())
            {
                // CreateSubdirectory returns the existing folder when it is already there, so
                // repeated copies into one version folder merge.
                var targetSubdir = to.CreateSubdirectory(sourceSubdir.Name);
                CopyAll(sourceSubdir, targetSubdir);
            }
        }

        private static string ExtractVersionFromCabName(string cabPath)
        {
            try
            {
                var cabName = new FileInfo(cabPath).Name;
                Regex regex = new Regex(@"(\d+\.){3}\d+");
                return regex.Match(cabName).Value;
            }
            catch (Exception e)
            {
                throw new FileNotFoundException("Service cab is not found. " + e.Message);
            }
        }

        private static string GetVanSvcVersion()
        {
            var ver = "0.0.0.0";
            var imageFullPath = GetServiceImageFullPath(VantageServiceName);
            if (imageFullPath != null && File.Exists(imageFullPath))
            {
                ver = FileVersionInfo.GetVersionInfo(imageFullPath).FileVersion;
            }

            return ver;
        }

        /// <summary>
        /// Sets the start type to Automatic if needed, and starts the service unless it is running
        /// or starting. It then waits up to ten seconds for Running. Returns true only when all of
        /// that finishes without an exception; ExtractServiceCab does not use the result.
        /// </summary>
        private static bool StartVantageServiceIfStopped()
        {
            var bRet = false;
            LogUtil.Logger.Info($"StartService({VantageServiceName})");
            try
            {
                using (var service = new ServiceController(VantageServiceName))
                {
                    if (service.StartType != ServiceStartMode.Automatic)
                    {
                        ChangeServiceStartType(VantageServiceName, "Automatic");
                    }

                    if (service.Status != ServiceControllerStatus.Running &&
                        service.Status != ServiceControllerStatus.StartPending)
                    {
                        service.Start();
                    }

                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                }

                bRet = true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Exception while StartService. ErrMsg: {ex.Message}");
            }

            return bRet;
        }

        /// <summary>
        /// Uses WMI's Win32_Service.ChangeStartMode because ServiceController exposes StartType
        /// only for reading. A return code of 0 is logged as success, and anything else is logged
        /// with its code; no error reaches the caller.
        /// </summary>
        private static void ChangeServiceStartType(string serviceName, string startMode)
        {
            try
            {
                var scope = new ManagementScope(@"\\.\root\cimv2");
                scope.Connect();
                // Escapes backslashes and single quotes for the WQL string literal, e.g. A'B
                // becomes A\'B.
                var escapedServiceName = serviceName.Replace("\\", "\\\\").Replace("'", "\\'");
                var query = new ObjectQuery($"SELECT * FROM Win32_Service WHERE Name = '{escapedServiceName}'");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    using (var objCollection = searcher.Get())
                    {
                        foreach (var o in objCollection)
                        {
                            var obj = (ManagementObject)o;
                            var returnVal = obj.InvokeMethod("ChangeStartMode", new object[] { startMode });
                            if (returnVal != null && (uint)returnVal == 0)
                            {
                                LogUtil.Logger.Info($"Change '{serviceName}' StartType to {startMode} successfully.");
                            }
                            else
                            {
                                LogUtil.Logger.Info(string.Format(
                                    "Failed to change service start type. Return code: {0}", returnVal));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"error: {ex.Message}");
            }
        }

        /// <summary>
        /// Compares service names case-insensitively across all installed services; a failure to
        /// enumerate is logged and treated as not installed.
        /// </summary>
        private static bool IsVantageServiceExisted()
        {
            try
            {
                return ServiceController.GetServices().Any(serviceController =>
                    serviceController.ServiceName.Equals(VantageServiceName,
                        StringComparison.InvariantCultureIgnoreCase));
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info($"Exception while checking GarneVelService installed:{exception.Message}");
            }

            return false;
        }

        /// <summary>
        /// Returns the folder holding the service executable, e.g. C:\X\Svc.exe gives C:\X, or null
        /// when no image path was found.
        /// </summary>
        private static string GetServiceImagePath(string svcName)
        {
            var fullPath = GetServiceImageFullPath(svcName);
            if (fullPath == null)
            {
                return null;
            }

            var pathFolder = new FileInfo(fullPath);
            return pathFolder.Directory?.FullName;
        }

        /// <summary>
        /// Reads ImagePath from the service's key and trims double quotes from both ends. It
        /// returns null when the key is missing or reading fails. A key without ImagePath makes
        /// ToString throw; that exception is caught and also gives null.
        /// </summary>
        private static string GetServiceImageFullPath(string svcName)
        {
            try
            {
                using (var regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svcName))
                {
                    if (regKey != null)
                    {
                        return (regKey.GetValue("ImagePath")).ToString().Trim('\"');
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info(exception.Message);
            }

            return null;
        }
    }
}
