/*
 * Contract for deleting volume images of one agent by id as a background job:
 * StartRemoteVolumeImagesDeletion returns the Task of the run, Status reports it as a
 * BackgroundJobInfo, and Cancel stops it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Logging;
using WCFClientBase;
using Replay.Core.Implementation.Replication;

namespace Replay.Core.Implementation
{
    public interface IRemoteVolumeImagesDeleter
    {
        BackgroundJobInfo Status { get; }
        Task StartRemoteVolumeImagesDeletion( Guid agentId, IEnumerable<string> volumeImageIdsToDelete);
        void Cancel();


    }
}
