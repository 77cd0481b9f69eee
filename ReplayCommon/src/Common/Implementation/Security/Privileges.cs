using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Replay.Common.Contracts.Security;

namespace Replay.Common.Implementation.Security
{
    /// <summary>
    /// Enables a Windows privilege of the process until the returned object is disposed (which
    /// disables it again if it was off). Where the Windows security calls are not there (not
    /// Windows), nothing is enabled and disposing does nothing.
    /// </summary>
    public static class Privileges
    {
        private const uint SePrivilegeEnabled = 0x00000002;
        private const uint TokenAdjustPrivileges = 0x0020;
        private const uint TokenQuery = 0x0008;

        public static IDisposable Enable(PrivilegeName privilege)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return new Restorer(null);
            }

            string name = GetWindowsName(privilege);
            bool wasEnabled = SetPrivilege(name, true);
            return new Restorer(wasEnabled ? null : name);
        }

        private static string GetWindowsName(PrivilegeName privilege)
        {
            switch (privilege)
            {
                case PrivilegeName.SE_BACKUP:
                    return "SeBackupPrivilege";
                case PrivilegeName.SE_RESTORE:
                    return "SeRestorePrivilege";
                case PrivilegeName.SE_MANAGE_VOLUME:
                    return "SeManageVolumePrivilege";
                case PrivilegeName.SE_TAKE_OWNERSHIP:
                    return "SeTakeOwnershipPrivilege";
                default:
                    throw new ArgumentOutOfRangeException("privilege");
            }
        }

        /// <summary>
        /// Sets the privilege on the process token; answers whether it was enabled before.
        /// </summary>
        private static bool SetPrivilege(string name, bool enable)
        {
            IntPtr token;
            if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var newState = new TokenPrivileges { PrivilegeCount = 1, Attributes = enable ? SePrivilegeEnabled : 0 };
                if (!LookupPrivilegeValue(null, name, out newState.Luid))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var previousState = new TokenPrivileges();
                uint returnLength;
                if (!AdjustTokenPrivileges(token, false, ref newState, (uint)Marshal.SizeOf(typeof(TokenPrivileges)), ref previousState, out returnLength))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                return previousState.PrivilegeCount == 0 || (previousState.Attributes & SePrivilegeEnabled) != 0;
            }
            finally
            {
                CloseHandle(token);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, uint bufferLength, ref TokenPrivileges previousState, out uint returnLength);

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        private sealed class Restorer : IDisposable
        {
            private string _privilegeToDisable;

            public Restorer(string privilegeToDisable)
            {
                _privilegeToDisable = privilegeToDisable;
            }

            public void Dispose()
            {
                if (_privilegeToDisable != null)
                {
                    SetPrivilege(_privilegeToDisable, false);
                    _privilegeToDisable = null;
                }
            }
        }
    }
}
