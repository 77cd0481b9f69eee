using System.Runtime.InteropServices;

namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// All the parameters needed to connect to an ESX server or vCenter (VixDiskLibConnectParams).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ConnectParameters
    {
        /// <summary>
        /// The virtual machine, e.g. "moref=vm-123"; null for a connection to the server alone.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string VmxSpec;

        /// <summary>
        /// Host name or address of the server; null or empty for local disks.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string ServerName;

        /// <summary>
        /// SSL thumbprint of the server's certificate.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string ThumbPrint;

        private int _privateUse;

        public CredentialType CredentialType;

        public Credentials Credentials;

        public uint Port;

        public uint NfcHostPort;

        [MarshalAs(UnmanagedType.LPStr)]
        public string VimApiVersion;
    }
}
