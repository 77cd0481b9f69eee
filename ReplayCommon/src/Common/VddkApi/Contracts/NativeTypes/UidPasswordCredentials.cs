using System.Runtime.InteropServices;

namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// User name and password of a connection.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct UidPasswordCredentials
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string UserName;

        [MarshalAs(UnmanagedType.LPStr)]
        public string Password;
    }
}
