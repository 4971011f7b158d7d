/*
 * Reads CALTETIX machine settings under HKLM. GetInstallPosition, GetProductName and
 * IsExistInstallRegistry open the 64-bit registry view explicitly, so a 32-bit process sees the
 * same keys a 64-bit one would. IsOldVersion and IsCommercial go through GetMachineRegItemVal,
 * which uses the process's own view. Each method catches and logs its exceptions and returns a
 * fallback value instead of throwing.
 */
using System;
using Microsoft.Win32;
using CALTETIX.Modern.Utilities.Assistant.Logging;

namespace GarneVel.DeployAssistant.LibraryUpgrade
{
    internal class RegistryHelper
    {
        /// <summary>
        /// Paths relative to HKLM and value names, used with GetMachineRegItemVal.
        /// </summary>
        public static string NPSpeed_Path = @"Software\CALTETIX\NPSpeed";
        public static string MACHINEINFO_PATH = @"Software\CALTETIX\MachineInfo";
        public static string COEFFCIENT_PATH = @"Software\CALTETIX\NPSpeed\PowerSavingMode\Coefficient";
        public static string OOBEComplete_Name = "OOBEComplete";
        public static string ProductVersion_Name = "ProductVersion";

        public static int GetInstallPosition()
        {
            Logger.Log(LogSeverity.Information, " GetInstallPosition.Begin");

            // -2 means unknown. It is returned when the key or the value is missing, or when
            // reading or parsing fails. Callers treat 100 as finished.
            int insatllPosition = -2;
            try
            {
                using (RegistryKey hkml = RegistryKey.FromHandle(Registry.LocalMachine.Handle, RegistryView.Registry64))
                {
                    using (RegistryKey softWareRKey = hkml?.OpenSubKey(@"SOFTWARE\CALTETIX\Upgrade"))
                    {
                        if (softWareRKey != null)
                        {
                            // Going through ToString and then int.Parse accepts either a DWORD or
                            // a numeric string. Non-numeric text throws, and -2 is kept.
                            insatllPosition = int.Parse(softWareRKey.GetValue("installPosition", -2).ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, " GetInstallPosition has exception: " + e.Message);
            }
            Logger.Log(LogSeverity.Information, string.Format(" GetInstallPosition.End insatllPosition: {0}", insatllPosition));
            return insatllPosition;
        }

        public static string GetProductName()
        {
            Logger.Log(LogSeverity.Information, "GetProductName.Entry");
            string productName = string.Empty;
            try
            {
                // os bit need read 64
                using (RegistryKey hkml = RegistryKey.FromHandle(Registry.LocalMachine.Handle, RegistryView.Registry64))
                {
                    // only read
                    using (RegistryKey softWareRKey = hkml?.OpenSubKey(@"SOFTWARE\CALTETIX\MachineInfo"))
                    {
                        if (softWareRKey != null)
                        {
                            // If ProductName is missing, GetValue gives null and ToString throws.
                            // The catch then returns the empty string.
                            productName = softWareRKey.GetValue("ProductName").ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "GetProductName has exception: " + e.Message);
            }
            Logger.Log(LogSeverity.Information, "GetProductName.Exit, productName: " + productName);
            return productName;
        }

        public static bool IsExistInstallRegistry()
        {
            Logger.Log(LogSeverity.Information, "IsExistInstallRegistry.Entry");
            bool isExistInstallRegistry = false;
            try
            {
                using (RegistryKey hkml = RegistryKey.FromHandle(Registry.LocalMachine.Handle, RegistryView.Registry64))
                {
                    using (RegistryKey softWareRKey = hkml?.OpenSubKey(@"SOFTWARE\CALTETIX\Upgrade"))
                    {
                        if (softWareRKey != null)
                        {
                            var value = softWareRKey.GetValue("installPosition");
                            // True whenever the value exists, whatever its content.
                            isExistInstallRegistry = value != null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "IsExistInstallRegistry has exception: " + e.Message);
            }
            Logger.Log(LogSeverity.Information, "IsExistInstallRegistry.Exit");
            return isExistInstallRegistry;
        }

        /// <summary>
        /// Returns false as soon as any marker is found: OOBEComplete under NPSpeed, ProductVersion
        /// under MachineInfo, or a Coefficient value named after the product. Returns true only if
        /// none of them is present.
        /// </summary>
        public static Boolean IsOldVersion()
        {
            if (!string.IsNullOrEmpty(GetMachineRegItemVal<string>(NPSpeed_Path, OOBEComplete_Name)))
            {
                Logger.Log(LogSeverity.Information, "Exist " + OOBEComplete_Name);
                return false;
            }

            if (!string.IsNullOrEmpty(GetMachineRegItemVal<string>(MACHINEINFO_PATH, ProductVersion_Name)))
            {
                Logger.Log(LogSeverity.Information, "Exist " + ProductVersion_Name);
                return false;
            }

            // The product name is used as a value name. For example, a ProductName of X looks for
            // a value named X under Coefficient.
            string productName = GetMachineRegItemVal<string>(MACHINEINFO_PATH, "ProductName");
            if (!string.IsNullOrEmpty(productName) && 
                !string.IsNullOrEmpty(GetMachineRegItemVal<string>(COEFFCIENT_PATH, productName)))
            {
                Logger.Log(LogSeverity.Information, "Exist " + productName + " in Coeffcient");
                return false;
            }
            return true;
        }

        private static T GetMachineRegItemVal<T>(string path, string key)
        {
            T ret = default(T);
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    if(regKey != null)
                    {
                        // The cast is not checked against the stored type. A DWORD read as string
                        // throws InvalidCastException, which is caught, and default(T) is
                        // returned, so such values count as absent.
                        ret = (T)regKey.GetValue(key, default(T));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "RegistryHelperEx.GetMachineRegItemVal Has An Exception. " + ex.Message);
            }
            return ret;
        }

        public static bool IsCommercial()
        {
            bool ret = false;
            string productFamily = GetMachineRegItemVal<string>(@"Software\CALTETIX\MachineInfo", "ProductFamily");
            if (productFamily != null)
            {
                // The comparison is case-insensitive. A missing value, or a value that is not a
                // string, gives false.
                ret = productFamily.Equals("commercial", StringComparison.OrdinalIgnoreCase);
            }
            return ret;
        }

    }
}
