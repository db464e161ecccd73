/*
 * Declares Win32 access, share and open constants plus kernel32 imports for opening an existing
 * path with CreateFile as a SafeFileHandle and closing it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ObdeRex
{
    class NativeMethods
    {
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint FILE_SHARE_READ = 1;
        internal const uint FILE_SHARE_WRITE = 2;
        /// <summary>
        /// Same value as GENERIC_WRITE, which is harmless because it goes in the attributes
        /// argument, not the access argument.
        /// </summary>
        internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const uint OPEN_EXISTING = 3;

        /// <summary>
        /// SetLastError lets callers read the failure code through Marshal.GetLastWin32Error when
        /// the returned handle is invalid.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern SafeFileHandle CreateFile(
            string lpFileName, uint nAccess, uint nShareMode, IntPtr lpSecurity, uint nCreationFlags, uint nAttributes,
            IntPtr lpTemplate);

        [DllImport("kernel32.dll", SetLastError=true, CharSet = CharSet.Auto)]
        internal static extern Boolean CloseHandle(SafeFileHandle hObject);
    }
}
