namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// Asks to delete chosen volume images.
    /// </summary>
    [DataContract]
    public class DeleteVolumeImagesJobRequest : BackgroundJobRequest
    {
        public DeleteVolumeImagesJobRequest()
        {
            VolumeImageIds = new VolumeImageIdsCollection();
        }

        [DataMember]
        public VolumeImageIdsCollection VolumeImageIds { get; set; }

        /// <summary>
        /// Gets or sets the summary the job shows.
        /// </summary>
        [DataMember]
        public string SummaryMessage { get; set; }
    }
}
