namespace Replay.Common.Implementation.WmiApi
{
    using System.Management;

    /// <summary>
    /// A WMI connection to a machine's root\cimv2, with or without packet privacy (encrypted calls).
    /// </summary>
    public class Wmi : WmiWrapper
    {
        public Wmi(string hostName, string userName, string password, bool usePacketPrivacy)
            : base(hostName, userName, password, DefaultScopePath, usePacketPrivacy ? AuthenticationLevel.PacketPrivacy : AuthenticationLevel.Default)
        {
        }
    }
}
