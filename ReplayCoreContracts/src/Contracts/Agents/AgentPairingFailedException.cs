/*
 * Signals that pairing with an agent failed. Besides the standard constructors, it has one that
 * takes the agent's address and builds a fixed message around it. HostUri is set only by that
 * constructor; every other path leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Agents
{
    [Serializable]
    public class AgentPairingFailedException : Exception
    {
        public AgentPairingFailedException() { }

        public AgentPairingFailedException(string message) : base(message) { }

        public AgentPairingFailedException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Pairing with the agent at the address failed for the inner exception's reason.
        /// </summary>
        public AgentPairingFailedException(Uri hostUri, Exception innerException)
            : base(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Failed to pair with the agent at '{0}'.", hostUri), innerException)
        {
            // The private setter keeps HostUri fixed after construction.
            HostUri = hostUri;
        }

        /// <summary>
        /// Null when the exception came from any constructor other than the Uri one, so callers
        /// must check it before use.
        /// </summary>
        public Uri HostUri { get; private set; }

        /// <summary>
        /// Restores only the base Exception state. HostUri is not read back here, so it is null on
        /// an instance rebuilt this way. A null hostUri passed to the Uri constructor gives the
        /// message "Failed to pair with the agent at ''."
        /// </summary>
        protected AgentPairingFailedException(System.Runtime.Serialization.SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
