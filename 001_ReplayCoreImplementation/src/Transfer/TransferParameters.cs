using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// What the volume transfer jobs of one transfer share: the machine, its repository and its
    /// transfer settings.
    /// </summary>
    public class TransferParameters
    {
        public Guid Id { get; set; }

        public string Key { get; set; }

        public IProtectedAgent Agent { get; set; }

        public IRepository Repository { get; set; }

        public AgentTransferConfiguration TransferConfiguration { get; set; }

        /// <summary>
        /// When the snapshot was taken: the time of every volume image of the transfer (one recovery point).
        /// </summary>
        public DateTime UtcTimestamp { get; set; }
    }
}
