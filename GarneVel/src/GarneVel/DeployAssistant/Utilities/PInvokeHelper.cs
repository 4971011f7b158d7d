/*
 * Imports Win32 FindWindowW, which returns the handle of a top-level window with the given class
 * or title.
 */
using System;
using System.Runtime.InteropServices;

namespace GarneVel.DeployAssistant.Utilities
{
    public static class PInvokeHelper
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindowW(string lpClassName, string lpWindowName);
    }
}
