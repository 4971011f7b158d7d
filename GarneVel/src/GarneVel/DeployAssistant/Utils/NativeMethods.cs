/*
 * Declares kernel32 P/Invoke signatures for opening a process by id, reading its image path, app
 * user model id and WOW64 machine types, and closing the handle; the constants are the
 * limited-query access right and two Win32 result codes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GarneVel.DeployAssistant.Utils
{
    internal static class NativeMethods
    {
        public const Int32 QueryLimitedInformation = 0x1000;
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
        public const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Each handle from OpenProcess must be released here.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hHandle);

        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, UInt32 dwProcessId);

        /// <summary>
        /// lpdwSize is in/out: pass the StringBuilder capacity, and on return it holds the
        /// characters written; SetLastError lets Marshal.GetLastWin32Error read the failure code.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryFullProcessImageName(
            [In] IntPtr hProcess,
            [In] int dwFlags,
            [Out] StringBuilder lpExeName,
            ref int lpdwSize
        );

        /// <summary>
        /// Returns a Win32 error code directly, to be compared with ERROR_SUCCESS or
        /// ERROR_INSUFFICIENT_BUFFER; the length is in/out like the size above.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int GetApplicationUserModelId(IntPtr hProcess, ref uint AppModelIDLength,
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder sbAppUserModelID);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);
    }
}
