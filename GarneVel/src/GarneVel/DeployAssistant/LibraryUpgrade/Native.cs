/*
 * Packed structures for token privilege interop: a LUID with its attribute flags, wrapped in a
 * TOKEN_PRIVILEGES header.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32;

namespace GarneVel.DeployAssistant.LibraryUpgrade
{
    /// <summary>
    /// 定义新结构TOKEN_PRIVILEGES，它包含一个权限数和一个权限
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TOKEN_PRIVILEGES
    {
        public int PrivilegeCount;

        /// <summary>
        /// Holds a single entry inline, so this layout fits a PrivilegeCount of 1.
        /// </summary>
        public LUID_AND_ATTRIBUTES Privileges;
    }

    /// <summary>
    ///  定义新结构LUID
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LUID
    {
        public int LowPart;

        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LUID_AND_ATTRIBUTES
    {
        public LUID pLuid;

        public int Attributes;
    }
}
