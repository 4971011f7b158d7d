using System;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    public class RegistryHelper
    {
        /// <summary>
        /// Reads a value by the key's full path, hive name first (HKEY_LOCAL_MACHINE\...). A
        /// missing key or value gives null; a failed read throws only when asked to.
        /// </summary>
        public string QueryValue(string fullKeyPath, string valueName, bool throwOnError)
        {
            try
            {
                return Registry.GetValue(fullKeyPath, valueName, null)?.ToString();
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
                return null;
            }
        }
    }
}
