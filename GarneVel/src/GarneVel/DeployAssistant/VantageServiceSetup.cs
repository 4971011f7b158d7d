/*
 * Runs one installation from a package folder. It first removes pending reboot-time file
 * operations on service paths, then waits on a machine-wide named mutex so installs run one at a
 * time. Next it unpacks the service and add-in cabs into a unique temp folder, runs the installer
 * helper from the chosen service folder, and installs add-in catalog files. The temp folder is
 * deleted whether or not those steps throw. _svcInstallPath is shared state: ExtractServiceCab
 * fills it and RunInstallerHelper reads it, so that order is required.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GarneVel.DeployAssistant.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;

namespace GarneVel.DeployAssistant
{
    internal static class VantageServiceSetup
    {
        /// <summary>
        /// Created once per process, so each run gets its own folder under the temp path;
        /// GetTempPath ends with a backslash, which is why none is added.
        /// </summary>
        private static readonly string TmpFolder = $"{Path.GetTempPath()}VANTAGESETUP.{Guid.NewGuid()}";

        /// <summary>
        /// Kept in a static field, which keeps the Mutex and its handle reachable after
        /// EnsureQueuedSingleton returns.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// ExtractServiceCab appends its own subfolders and the version folder to this root.
        /// </summary>
        private static readonly string VantageServiceInstallFolder =
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        private static string _svcInstallPath;

        public static void Install(string path)
        {
            // Runs before any files are copied, so queued reboot-time operations on service paths
            // no longer target the files this install lays down.
            CancelRebootDeleteForVantageService();
            EnsureQueuedSingleton();

            SystemSecureFolder.CreateFolder(TmpFolder);
            try
            {
                SvcSetup.ExtractServiceCab(path, TmpFolder, VantageServiceInstallFolder, ref _svcInstallPath);
                // The add-in cab is unpacked into TmpFolder, which the finally block deletes. Its
                // contents therefore exist only while RunInstallerHelper, which is given
                // TmpFolder, runs.
                SvcSetup.ExtractAddinCab(path, TmpFolder);

                RunInstallerHelper();

                InstallCatalogFile();
            }
            finally
            {
                TryDeleteDirectory(TmpFolder);
            }
        }

        /// <summary>
        /// Installs every *Addin.cat found at any depth under the add-in root. An enumeration error
        /// stops the remaining files and is logged; a failure on a single catalog is handled inside
        /// InstallAddinCatalog.
        /// </summary>
        private static void InstallCatalogFile()
        {
            if (!Directory.Exists(VantageConfigUtil.AddinRootFolder))
            {
                LogUtil.Logger.Warn("Addin root folder does not exist: " + VantageConfigUtil.AddinRootFolder);
                return;
            }
            try
            {
                foreach (var cat in Directory.GetFiles(VantageConfigUtil.AddinRootFolder, "*Addin.cat",
                             SearchOption.AllDirectories))
                {
                    LogUtil.Logger.Info($"Installing addin catalog file: {cat}");
                    AddinCatalogHelper.InstallAddinCatalog(new FileInfo(cat));
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Failed to install addin catalog files from: " + VantageConfigUtil.AddinRootFolder + ", error: " + e.Message);
            }
        }

        private static void TryDeleteDirectory(string tmpFolder)
        {
            try
            {
                Directory.Delete(tmpFolder, true);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Creates the mutex asking for initial ownership, then blocks in WaitOne until this thread
        /// owns it. When another process holds it, this waits for that install to finish. An
        /// exception from WaitOne, such as AbandonedMutexException when the previous owner exited
        /// without releasing, is logged and the wait is tried again.
        /// </summary>
        private static void EnsureQueuedSingleton()
        {
            _mutex = new Mutex(true, "Global\\{EBEDC230-AE67-4092-A00F-B30E7E87A8A7}");
            while (true)
            {
                try
                {
                    GC.KeepAlive(_mutex);

                    if (_mutex.WaitOne())
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info(ex.Message);
                }
            }
        }

        /// <summary>
        /// Filters the PendingFileRenameOperations list in pairs. For example, items 2 and 3 both
        /// test the pair starting at index 2 (3 - 3 % 2 = 2), so a pair is kept or dropped as a
        /// whole and the list stays aligned. Failures are logged as warnings.
        /// </summary>
        private static void CancelRebootDeleteForVantageService()
        {
            try
            {
                var sessionManagerPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager";
                var pendingFileRenameOperations =
                    Registry.GetValue(sessionManagerPath, "PendingFileRenameOperations", null) as string[];
                // The list holds source and target strings in pairs (the target of a delete is
                // empty). A pair is dropped when either string contains "\Vantage", including any
                // path segment that merely starts with it.
                var updatedPendingFileRenameOperations = pendingFileRenameOperations
                    ?.Where((item, index) => pendingFileRenameOperations.Skip(index - index % 2).Take(2)
                        .All(entry => !entry.Contains(@"\VantageService") && !entry.Contains(@"\Vantage"))).ToArray();
                // A missing value gives null and skips the write; an existing value is written
                // back even when nothing was removed or the list became empty.
                if (updatedPendingFileRenameOperations != null)
                    Registry.SetValue(sessionManagerPath, "PendingFileRenameOperations",
                        updatedPendingFileRenameOperations, RegistryValueKind.MultiString);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while CancelRebootDeleteForVantageService. ErrMsg: {e.Message}");
            }
        }

        private static void RunInstallerHelper()
        {
            var arguments = "/Install TmpFolder:\"" + TmpFolder + "\" InstFolder:\"" +
                            _svcInstallPath + "\" InstParam: ";

            var psi = new ProcessStartInfo
            {
                FileName = _svcInstallPath + "\\Evritra.VantageService.InstallerHelper.exe",
                Arguments = arguments,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            };
            using (var process = new Process
            {
                StartInfo = psi,
                EnableRaisingEvents = true
            })
            {
                process.Start();
                process.WaitForExit();
            }
        }
    }
}
