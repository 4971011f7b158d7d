/*
 * Tracks a library upgrade by taking snapshots of three Windows services and of a dependency
 * process, and reports the outcome with RequestAndResponse under the key LIBRARY_UPGRADE. Init
 * fills the static flags. IsLibraryInstalling combines the process flag with the install position
 * read through RegistryHelper, where 100 counts as finished. WaitInstallCompleted polls in the
 * background until the position reaches 100 or the process is gone, and then sends either
 * "installed" or "invalid". All the state is static, so every caller shares it.
 */
using GarneVel.DeployAssistant.IPC;
using GarneVel.DeployAssistant.Utilities;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Diagnostics;
using CALTETIX.Modern.Utilities.Assistant.Logging;
using GarneVel.DeployAssistant;

namespace GarneVel.DeployAssistant.LibraryUpgrade
{
    internal class InstallStateHelper
    {
        /// <summary>
        /// RetriveServiceStatus sets these to true but never back to false, so calling it again can
        /// only turn flags on. SettingsDependencyExist, by contrast, is reassigned on each call to
        /// RetriveProcessStatus.
        /// </summary>
        public static bool SettingsUpgradeServiceRuning = false;
        public static bool CaltetixFrameworkServiceRuning = false;
        public static bool SettingsServiceRuning = false;
        public static bool SettingsUpgradeServiceExist = false;
        public static bool SettingsDependencyExist = false;

        public static void Init()
        {
            RetriveServiceStatus();
            RetriveProcessStatus();
        }

        public static bool IsLibraryInstalling()
        {
            // Reads the cached process flag, not a fresh one. For example, if the process is
            // present, a position of 40 gives true and a position of 100 gives false. The -2 that
            // GetInstallPosition returns for a missing value is also below 100, so it counts as
            // installing.
            return SettingsDependencyExist && RegistryHelper.GetInstallPosition() <100;
        }

        /// <summary>
        /// Each Send method puts one state word under LIBRARY_UPGRADE and passes that same word as
        /// the second argument to RequestEx.
        /// </summary>
        public static void SendInValidMessage()
        {
            var request = new Dictionary<string, string>();
            request["LIBRARY_UPGRADE"] = "invalid";
            RequestAndResponse.RequestEx(request, "invalid");
        }

        public static void SendInstallingMessage()
        {
            var request = new Dictionary<string, string>();
            request["LIBRARY_UPGRADE"] = "installing";
            RequestAndResponse.RequestEx(request, "installing");
        }

        public static void SendNotActionMessage()
        {
            var request = new Dictionary<string, string>();
            request["LIBRARY_UPGRADE"] = "notaction";
            RequestAndResponse.RequestEx(request, "notaction");
        }
        public static void SendInstalledMessage()
        {
            var request = new Dictionary<string, string>();
            request["LIBRARY_UPGRADE"] = "installed";
            RequestAndResponse.RequestEx(request, "installed");
        }

        /// <summary>
        /// wait install on async
        /// </summary>
        public static void WaitInstallCompleted(bool waitStart)
        {
            // The method returns at once, and the result arrives only as a message sent from the
            // pool task.
            Task.Run(async ()=>
            {
                // With waitStart, the task first checks once a second until the position differs
                // from 100, so a starting value of 100 is not taken as completion. This loop has
                // no time limit.
                while (waitStart)
                {
                    if (RegistryHelper.GetInstallPosition() != 100)
                        break;
                    await Task.Delay(1000);
                }
                // Then checks every 1.5 s while the position is not 100 and the dependency process
                // still exists. Each check also refreshes SettingsDependencyExist.
                while (RegistryHelper.GetInstallPosition() != 100 && RetriveProcessStatus())
                {
                    await Task.Delay(1500);
                }
                // The position is read once more. If the process ended first, or the read failed
                // and gave -2, the install is reported as invalid.
                if (RegistryHelper.GetInstallPosition() != 100)
                {
                    SendInValidMessage();
                }
                else
                {
                    SendInstalledMessage();
                }
            });
        }
        public static void RetriveServiceStatus()
        {
            Logger.Log(LogSeverity.Information, "RetriveServiceStatus.Begin");
            try
            {
                // One pass over all services, with each of the three names matched independently.
                // Both Running and StartPending count as running.
                var services = ServiceController.GetServices();
                foreach (var service in services)
                {
                    if (service.ServiceName == Constants.InstallerServiceName)
                    {
                        // Existence is recorded whatever the service status is, including stopped.
                        SettingsUpgradeServiceExist = true;
                        if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
                        {
                            SettingsUpgradeServiceRuning = true;
                        }
                    }

                    if (service.ServiceName == Constants.CaltetixFramworkServiceName)
                    {
                        if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
                        {
                            CaltetixFrameworkServiceRuning = true;
                        }
                    }

                    if (service.ServiceName == Constants.SettingsServiceName)
                    {
                        if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
                        {
                            SettingsServiceRuning = true;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Log(LogSeverity.Error, "RetriveServiceStatus " + e.Message);
            }
            Logger.Log(LogSeverity.Information, string.Format("RetriveServiceStatus SettingsUpgradeServiceExist:{0},SettingsUpgradeServiceRuning:{1}, CaltetixFrameworkServiceRuning:{2}, SettingsServiceRuning:{3}",
                SettingsUpgradeServiceExist, SettingsUpgradeServiceRuning, CaltetixFrameworkServiceRuning, SettingsServiceRuning));
            Logger.Log(LogSeverity.Information, "RetriveServiceStatus.End");
        }

        /// <summary>
        /// Returns the flag. If listing the processes throws, the previous value stays and is
        /// returned.
        /// </summary>
        public static bool RetriveProcessStatus()
        {
            Logger.Log(LogSeverity.Information, "RetriveProcessStatus.Begin");
            try
            {
                var processes = Process.GetProcessesByName(Constants.SettingsDependencyProName);
                Logger.Log(LogSeverity.Information, string.Format("RetriveProcessStatus pros: {0}", processes.Length));
                if (processes.Length != 0)
                {
                    SettingsDependencyExist = true;
                }
                else
                {
                    SettingsDependencyExist = false;
                }
            }
            catch(Exception e)
            {
                Logger.Log(LogSeverity.Error, "RetriveProcessStatus " + e.Message);
            }
            Logger.Log(LogSeverity.Information, string.Format("RetriveProcessStatus SettingsDependencyExist: {0}", SettingsDependencyExist));
            Logger.Log(LogSeverity.Information, "RetriveProcessStatus.End");
            return SettingsDependencyExist;
        }


    }
}
