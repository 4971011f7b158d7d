/*
 * Turns on an extension-support flag for an installed service. If the service named by
 * UdcServiceName exists and the DWORD value extension-support is absent under the UdcRegistryPath
 * key in HKLM, it writes 1 and restarts that service. An existing value, whatever it holds, is
 * left alone and no restart happens, so an explicit 0 stays.
 */
using System;
using System.Linq;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using System.ServiceProcess;

namespace GarneVel.DeployAssistant.Utils
{
    internal class UdcHelper
    {
        private const string UdcRegistryPath = @"SOFTWARE\Evritra\UDC";
        private const string UdcExtensionSupportValueName = "extension-support";
        private const string UdcServiceName = "UDCService";

        public static void EnsureUdcExtensionEnabled()
        {
            try
            {
                if (!IsUdcServiceInstalled())
                {
                    LogUtil.Logger.Info("UDCService is not installed. Skip enabling UDC extension support.");
                    return;
                }

                // CreateSubKey opens the key when it exists and creates it otherwise.
                using (var regKey = Registry.LocalMachine.CreateSubKey(UdcRegistryPath))
                {
                    if (regKey == null)
                    {
                        LogUtil.Logger.Warn("Failed to open or create registry key: HKLM\\SOFTWARE\\Evritra\\UDC");
                        return;
                    }

                    var currentValue = regKey.GetValue(UdcExtensionSupportValueName);
                    if (currentValue != null)
                    {
                        return;
                    }

                    regKey.SetValue(UdcExtensionSupportValueName, 1, RegistryValueKind.DWord);
                    LogUtil.Logger.Info("Set HKLM\\SOFTWARE\\Evritra\\UDC\\extension-support to 1.");
                }

                // Reached only after the value was just written, since both early returns above
                // skip it.
                RestartUdcService();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("EnsureUdcExtensionEnabled failed: " + e.Message);
            }
        }

        /// <summary>
        /// Stops the service and waits up to ten seconds only when it is neither stopped nor
        /// stopping. It then starts the service and waits up to ten seconds for Running. Any
        /// exception, including a timeout, is logged and not rethrown.
        /// </summary>
        private static void RestartUdcService()
        {
            try
            {
                using (var service = new ServiceController(UdcServiceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped &&
                        service.Status != ServiceControllerStatus.StopPending)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }

                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Failed to restart UDCService: " + e.Message);
            }
        }

        /// <summary>
        /// Uses an ordinal case-insensitive match; a failure to enumerate counts as not installed,
        /// so EnsureUdcExtensionEnabled then does nothing.
        /// </summary>
        private static bool IsUdcServiceInstalled()
        {
            try
            {
                return ServiceController.GetServices()
                    .Any(service => service.ServiceName.Equals(UdcServiceName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Failed to query UDCService: " + e.Message);
                return false;
            }
        }
    }
}
