using System.CodeDom.Compiler;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    #region Generated ServerContracts

    #region Generated ServerPorts
    /// <summary>
    /// This class specifies ports that are reserved for o3e rpc servers.
    /// </summary>
    [GeneratedCode("None", "1.0.0.0")]
    public static class ServerPorts
    {
        /// <summary>
        /// Port for o3e server
        /// </summary>
        public const uint O3ERemoteServerPort = 11000;

        /// <summary>
        /// Port for replication server
        /// </summary>
        public const uint OstReplicationServerPort = 9920;

        /// <summary>
        /// Port for ost server
        /// </summary>
        public const uint OstServerPort = 10011;
    }
    #endregion
    #endregion
}
