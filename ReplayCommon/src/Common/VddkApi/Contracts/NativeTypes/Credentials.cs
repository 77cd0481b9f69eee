using System;
using System.Runtime.InteropServices;

namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// The credentials union of <see cref="ConnectParameters"/>: which member counts is given by
    /// <see cref="ConnectParameters.CredentialType"/>. The user name and password member is laid out
    /// first; the trailing pointer pads it to the size of the largest member of the native union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct Credentials
    {
        public UidPasswordCredentials UID;

        private IntPtr _reserved;
    }
}
