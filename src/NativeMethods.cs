/*
 * Declares the advapi32 and kernel32 calls, constants and structs that the cleanup uses to enable
 * privileges on its own process token and to mount and unmount user registry hives under
 * HKEY_USERS. RegistryCleanup.SetPrivilegeEnabled uses the token calls and structs.
 * DeleteKeyForProfiles uses RegLoadKey and RegUnLoadKey, which Windows only allows once the
 * restore and backup privileges are enabled.
 */
using System;
using System.Runtime.InteropServices;

namespace OBVOTIX
{
    internal sealed class NativeMethods
    {
        /// <summary>
        /// The registry functions return a Win32 error code directly rather than a bool, and zero
        /// means success; DeleteKeyForProfiles compares their results against this.
        /// </summary>
        internal const int ERROR_SUCCESS = 0;
        internal const uint SE_PRIVILEGE_ENABLED = 0x2;
        internal const string SE_RESTORE_NAME = "SeRestorePrivilege";
        internal const string SE_BACKUP_NAME = "SeBackupPrivilege";
        /// <summary>
        /// These two access rights are OR'd together when SetPrivilegeEnabled opens the token,
        /// because adjusting privileges needs the adjust right.
        /// </summary>
        internal const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
        internal const uint TOKEN_QUERY = 0x8;

        // HKEY_USERS is -2147483645 (0x80000003)
        internal static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));

        // RegLoadKey lets us load an existing registry hive (like NTUSER.DAT)
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegLoadKey(IntPtr hKey, string lpSubKey, string lpFile);

        // RegUnLoadKey lets us unload that hive when we're done
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegUnLoadKey(IntPtr hKey, string lpSubKey);

        // To pick up the SeRestore/SeBackup privileges, we use these Win32 calls:
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, ref IntPtr TokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool LookupPrivilegeValue([MarshalAs(UnmanagedType.LPTStr)] string lpSystemName,
                                                         [MarshalAs(UnmanagedType.LPTStr)] string lpName,
                                                         ref LUID lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges,
                                                          ref TOKEN_PRIVILEGES NewState, uint BufferLength,
                                                          IntPtr PreviousState, IntPtr ReturnLength);

        // CloseHandle releases the process token when we're done with it
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// The private constructor keeps this holder of static declarations from being
        /// instantiated.
        /// </summary>
        private NativeMethods() { }

        /// <summary>
        /// Filled in by LookupPrivilegeValue; the field order and types follow the native 64-bit
        /// layout, low part first, so they must not be reordered.
        /// </summary>
        internal struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Holds exactly one privilege entry inline, where the native struct uses a variable-length
        /// array, so PrivilegeCount must stay 1 to match the marshalled size.
        /// </summary>
        internal struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public LUID Luid;
            public uint Attributes;
        }
    }
}
