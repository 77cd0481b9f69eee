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
    /// The request of a volume transfer in which the protected machine writes into the repository
    /// itself.
    /// </summary>
    public class VolumeTransferJobRequestDirectToTarget : VolumeTransferJobRequest
    {
    }
}
