/*
 * Reboots the machine. It first enables SeShutdownPrivilege on this process's token through
 * advapi32, then calls ExitWindowsEx with the reboot flag. A failing token call is logged with the
 * last Win32 error, and the following steps still run.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CALTETIX.Modern.Utilities.Assistant.Logging;

namespace GarneVel.DeployAssistant.LibraryUpgrade
{
    public class LibHelper
    {
        /// <summary>
        /// TOKEN_ADJUST_PRIVILEGES and TOKEN_QUERY are combined as 0x20 | 0x08 = 0x28 when the
        /// token is opened.
        /// </summary>
        private const int TOKEN_ADJUST_PRIVILEGES = 0x20;
        private const int TOKEN_QUERY = 0x08;
        private const int SE_PRIVILEGE_ENABLED = 0x02;
        private const int EWX_REBOOT = 0x02;


        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);
        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int LookupPrivilegeValue(string lpSystemName, string lpName, ref LUID lpLuid);
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int AdjustTokenPrivileges(IntPtr TokenHandle, int DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState, int BufferLength, ref TOKEN_PRIVILEGES PreviousState, ref int ReturnLength);
        [DllImport("user32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int ExitWindowsEx(int uFlags, int dwReserved);

        public static void Restart()
        {

            // The privilege is enabled first because ExitWindowsEx requires SeShutdownPrivilege to
            // reboot.
            EnableToken("SeShutdownPrivilege");
            ExitWindowsEx(EWX_REBOOT, 0);
        }

        protected static void EnableToken(string privilege)
        {

            Logger.Log(LogSeverity.Information, "EnableToken.entry");
            IntPtr htok = IntPtr.Zero;
            LUID luid = new LUID();
            TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES();
            TOKEN_PRIVILEGES tpPrevious = new TOKEN_PRIVILEGES();
            if (OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok)==0)
            {
                Logger.Log(LogSeverity.Error, string.Format("EnableToken {0}", Marshal.GetLastWin32Error()));
            }
            if (LookupPrivilegeValue("", privilege, ref luid)==0) {
                Logger.Log(LogSeverity.Error, string.Format("EnableToken {0}", Marshal.GetLastWin32Error()));
            }

            tp.PrivilegeCount = 1; //Only one privilege to set
            tp.Privileges.Attributes = SE_PRIVILEGE_ENABLED;
            tp.Privileges.pLuid = luid;


            int retVal = 4; // initialize the return length to the space of the TokenPriviledges object
            // The buffer length is the size of TOKEN_PRIVILEGES holding PrivilegeCount entries: a
            // 4-byte count plus 12 bytes per entry (an 8-byte LUID and 4-byte attributes), so 16
            // for one entry. Passing 0 for DisableAllPrivileges changes only the privilege listed.
            if (AdjustTokenPrivileges(htok, 0, ref tp, 4 + (12 * tp.PrivilegeCount), ref tpPrevious, ref retVal) == 0)
            {
                Logger.Log(LogSeverity.Error, string.Format("EnableToken {0}", Marshal.GetLastWin32Error()));
            }
            // Closes the token handle that OpenProcessToken returned.
            Utilities.NativeMethods.CloseHandle(htok);
        }
    }
}
