/*
 * Sequential-layout structs matching the Win32 RECT, POINT and WINDOWPLACEMENT layouts for interop
 * calls.
 */
using System.Runtime.InteropServices;

namespace DeployAssistant
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct POINTAPI
    {
        public int x;
        public int y;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        /// <summary>
        /// Win32 expects the structure's size here before a placement call.
        /// </summary>
        public int Length;
        public int flags;
        public int showCmd;
        public POINTAPI ptMinPosition;
        public POINTAPI ptMaxPosition;
        public RECT rcNormalPosition;
    }
}
