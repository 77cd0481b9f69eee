namespace Replay.Core.Contracts.ReplayEngine
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The replay engine: the server of the Core that serves volume images to the virtual disk drivers of other machines (and its own).
    /// </summary>
    public interface IReplayEngineService
    {
        /// <summary>
        /// Gets the port the engine listens at.
        /// </summary>
        uint PortNumber { get; }

        /// <summary>
        /// Gets the port the engine tries first.
        /// </summary>
        uint PreferablePort { get; }

        /// <summary>
        /// Gets the IPv4 address of the engine as a number in network order.
        /// </summary>
        uint IpAddress { get; }

        /// <summary>
        /// Gets the address set in the configuration ("0.0.0.0" when it is determined automatically).
        /// </summary>
        string CurrentConfigurationIpAddress { get; }

        /// <summary>
        /// Gets how long an agent waits for the engine before a mount is given up.
        /// </summary>
        TimeSpan AgentMountNetworkTimeout { get; }

        /// <summary>
        /// Creates a temporary account that lets the agent connect to the engine; dispose it when done.
        /// </summary>
        IReplayEngineEphemeralAccount GenerateEphemeralAccount(Guid agentId);

        IEnumerable<IReplayEngineConnection> GetCurrentConnections();
    }
}
