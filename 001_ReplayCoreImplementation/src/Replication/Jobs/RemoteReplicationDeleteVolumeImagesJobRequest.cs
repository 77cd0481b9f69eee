using System.Collections.Generic;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// Deletes the replicated volume images that the source Core no longer has.
    /// </summary>
    public class RemoteReplicationDeleteVolumeImagesJobRequest : RemoteReplicationChildJobRequest
    {
        public IEnumerable<string> VolumeImageIdsToDelete { get; set; }
    }
}
