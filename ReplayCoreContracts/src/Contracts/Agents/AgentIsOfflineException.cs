/*
 * Signals that an agent could not be reached. The exception carries no data of its own beyond a
 * message and an optional inner exception, and it keeps the standard constructor set so it can be
 * created, wrapped and serialized like any Exception.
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
    public class AgentIsOfflineException : Exception
    {
        public AgentIsOfflineException() { }

        public AgentIsOfflineException(string message) : base(message) { }

        /// <summary>
        /// Uses the inner exception's message as its own. When the inner exception is null it
        /// passes a null message, and the base Exception then reports its default text.
        /// </summary>
        public AgentIsOfflineException(Exception innerException) : base(innerException == null ? null : innerException.Message, innerException) { }

        public AgentIsOfflineException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Serialization constructor: it lets the exception be rebuilt from serialized state, and
        /// it restores only the base Exception fields because the type adds none.
        /// </summary>
        protected AgentIsOfflineException(System.Runtime.Serialization.SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
