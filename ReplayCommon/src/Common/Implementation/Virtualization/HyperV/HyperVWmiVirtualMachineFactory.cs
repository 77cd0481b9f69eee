/*
 * Checks the host address, opens a WMI connection to the Hyper-V host through the injected
 * connection factory, and wraps that connection in a virtual machine object that carries the
 * caller's cancellation token. The Hyper-V version to connect with comes from the extended
 * parameters. The version the connection then reports decides whether the host can be used.
 */
using System;
using System.Threading;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// Connects to the WMI virtualization provider of a Hyper-V host (with the given account) and gives the wrapper of a
    /// virtual machine there.
    /// </summary>
    public class HyperVWmiVirtualMachineFactory : IHyperVWmiVirtualMachineFactory
    {
        private readonly IHyperVWmiConnectionFactory _connectionFactory;

        public HyperVWmiVirtualMachineFactory(IHyperVWmiConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public IHyperVWmiVirtualMachine Create(
            string hyperVServerAddress,
            string userName,
            string password,
            string virtualDisksLocation,
            uint port,
            HyperVExtendedParameters extendedParameters,
            Version version,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(hyperVServerAddress))
            {
                throw new ArgumentException("The Hyper-V host address is empty", "hyperVServerAddress");
            }

            // When there are no extended parameters, the version is Unknown, which the connection
            // factory's contract treats as "find out the host's version".
            HyperVVersion hyperVVersion = extendedParameters != null ? extendedParameters.HyperVVersion : HyperVVersion.Unknown;
            IHyperVWmiConnection connection = _connectionFactory.Create(hyperVServerAddress, userName, password, hyperVVersion);
            // Both Unavailable (Hyper-V unreachable) and Version1 are refused, so a wrapper is
            // only built for hosts reporting another version.
            if (connection.Version == HyperVVersion.Unavailable || connection.Version == HyperVVersion.Version1)
            {
                throw new InvalidOperationException("The Hyper-V host " + hyperVServerAddress + " has no supported virtualization WMI provider (root\\virtualization\\v2)");
            }

            return new HyperVWmiVirtualMachine(connection, cancellationToken);
        }
    }
}
