/*
 * Session-cookie credentials as three ANSI string pointers in native order; the Credentials union
 * lays out only the user name and password member, not this one.
 */
using System.Runtime.InteropServices;

namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// Session cookie credentials of a connection.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SessionIdCredentials
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string Cookie;

        [MarshalAs(UnmanagedType.LPStr)]
        public string UserName;

        [MarshalAs(UnmanagedType.LPStr)]
        public string Key;
    }
}
