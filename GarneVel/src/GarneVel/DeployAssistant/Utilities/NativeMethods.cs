/*
 * Kernel32 imports for opening a process, reading its image path, app user model ID and machine
 * architecture, and closing its handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Windows.Media.Animation;

namespace GarneVel.DeployAssistant.Utilities
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Access mask passed to OpenProcess for limited query access.
        /// </summary>
        public const int QueryLimitedInformation = 4096;
        /// <summary>
        /// Returned when the supplied buffer is too small; the length argument then holds the
        /// required size.
        /// </summary>
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
        public const int ERROR_SUCCESS = 0;

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hHandle);

        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        /// <summary>
        /// lpdwSize goes in as the buffer capacity in characters and comes out as the written
        /// length.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool QueryFullProcessImageName([In] IntPtr hProcess, [In] int dwFlags, [Out] StringBuilder lpExeName, ref int lpdwSize);

        /// <summary>
        /// Returns an error code directly, ERROR_SUCCESS on success, instead of a bool.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern Int32 GetApplicationUserModelId(IntPtr hProcess, ref UInt32 AppModelIDLength, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder sbAppUserModelID);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);
    }
}
