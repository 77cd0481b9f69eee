using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    public interface ITransferJob : Replay.Core.Contracts.BackgroundJobs.IBackgroundJob
    {
        /// <summary>
        /// The protected machine whose volumes the job transfers.
        /// </summary>
        Guid SourceAgentId { get; }
    }
}
