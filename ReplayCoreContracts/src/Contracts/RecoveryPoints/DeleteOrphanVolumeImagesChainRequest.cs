namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// Asks to delete the chains of orphaned volume images of a recovery point.
    /// </summary>
    [DataContract]
    public class DeleteOrphanVolumeImagesChainRequest : BackgroundJobRequest
    {
        [DataMember]
        public string RecoveryPointId { get; set; }
    }
}
