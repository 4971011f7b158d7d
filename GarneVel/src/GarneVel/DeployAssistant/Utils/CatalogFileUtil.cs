/*
 * Adds and removes catalog files in the Windows system catalog database through the wintrust
 * CryptCATAdmin functions. Each operation acquires a catalog-admin context for the
 * DriverActionVerify subsystem, makes one call, and releases the context. AddCatalog also releases
 * the catalog handle it gets back. IsCatInstalled does not use the API: it checks for the file
 * under CatRoot, in the folder named by the same subsystem GUID.
 */
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GarneVel.DeployAssistant.Utils
{
    internal static class CatalogFileUtil
    {
        public static readonly Guid DriverActionVerify = new Guid("{f750e6c3-38ee-11d1-85e5-00c04fc295ee}");

        /// <summary>
        /// Returns true only when the catalog was added; catStoreName is the name it is stored
        /// under, separate from the source path. The catalog handle is released against the
        /// still-open context, so the context must be released last.
        /// </summary>
        public static bool AddCatalog(string catFilePath, string catStoreName)
        {
            if (!NativeMethods.CryptCATAdminAcquireContext(out var catAdminContextHandle, DriverActionVerify, 0))
            {
                LogUtil.Logger.Trace("CAPI Error: Unable to obtain catalog administrator context");
                return false;
            }

            var catInfoHandle = NativeMethods.CryptCATAdminAddCatalog(catAdminContextHandle, catFilePath, catStoreName, 0);
            // On this path there is no catalog handle, so only the context is released.
            if (catInfoHandle == IntPtr.Zero)
            {
                NativeMethods.CryptCATAdminReleaseContext(catAdminContextHandle, 0);
                LogUtil.Logger.Trace("CAPI Error: Unable to add catalog file" + catStoreName);
                return false;
            }

            NativeMethods.CryptCATAdminReleaseCatalogContext(catAdminContextHandle, catInfoHandle, 0);
            NativeMethods.CryptCATAdminReleaseContext(catAdminContextHandle, 0);
            LogUtil.Logger.Trace(catStoreName + " added successfully");
            return true;
        }

        /// <summary>
        /// Returns true whenever a context was obtained, even if the removal itself failed; that
        /// outcome appears only in the trace log.
        /// </summary>
        public static bool RemoveCatalog(string catStoreName)
        {
            if (!NativeMethods.CryptCATAdminAcquireContext(out var catAdminContextHandle, DriverActionVerify, 0))
            {
                LogUtil.Logger.Trace("CAPI Error: Unable to obtain catalog administrator context");
                return false;
            }
            LogUtil.Logger.Trace(!NativeMethods.CryptCATAdminRemoveCatalog(catAdminContextHandle, catStoreName, 0)
                ? "CAPI Error: Unable to remove catalog"
                : catStoreName + " removed successfully");

            if (catAdminContextHandle != IntPtr.Zero)
            {
                NativeMethods.CryptCATAdminReleaseContext(catAdminContextHandle, 0);
                LogUtil.Logger.Trace(catStoreName + " cleanup successfully");
            }
            return true;
        }

        public static bool IsCatInstalled(string catStoreName)
        {
            // Checks only that the file exists, using the name that was passed as catStoreName to
            // AddCatalog.
            return File.Exists(@"C:\Windows\System32\CatRoot\{F750E6C3-38EE-11D1-85E5-00C04FC295EE}\" + catStoreName);
        }

        /// <summary>
        /// P/Invoke declarations for wintrust.dll. The subsystem Guid is marshalled as a pointer to
        /// the structure (LPStruct) and strings as UTF-16 (LPWStr). Every caller in this class
        /// passes 0 for the flags.
        /// </summary>
        internal class NativeMethods
        {
            private const string WintrustDll = "wintrust.dll";

            [DllImport(WintrustDll, CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool CryptCATAdminAcquireContext(out IntPtr catAdminHandle,
                [In][MarshalAs(UnmanagedType.LPStruct)] Guid subsystem, [In] int flags);

            [DllImport(WintrustDll, CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool CryptCATAdminReleaseContext([In] IntPtr catAdminHandle, [In] int flags);

            [DllImport(WintrustDll, CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool CryptCATAdminReleaseCatalogContext([In] IntPtr catAdminHandle, [In] IntPtr catInfoHandle, [In] int flags);

            [DllImport(WintrustDll, CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr CryptCATAdminAddCatalog([In] IntPtr catAdminHandle,
                [In][MarshalAs(UnmanagedType.LPWStr)] string strFile,
                [In][MarshalAs(UnmanagedType.LPWStr)] string strBase,
                [In] int flags);

            [DllImport(WintrustDll, CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool CryptCATAdminRemoveCatalog([In] IntPtr catAdminHandle,
                [In][MarshalAs(UnmanagedType.LPWStr)] string strFile,
                [In] int flags);
        }
    }
}
