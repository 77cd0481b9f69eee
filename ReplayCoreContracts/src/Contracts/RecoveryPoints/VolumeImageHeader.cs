namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Core.Contracts.RecoveryPoints.Components;

    /// <summary>
    /// The header stored with each volume image.
    /// </summary>
    [DataContract]
    public class VolumeImageHeader
    {
        public VolumeImageHeader()
        {
            VolumeImageComponents = new VolumeImageComponents();
        }

        [DataMember]
        public VolumeName Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public ReplayInfo ReplayInfo { get; set; }

        /// <summary>
        /// Gets or sets the metadata of the machine at the time the image was taken.
        /// </summary>
        [DataMember]
        public AgentMetadata Metadata { get; set; }

        [DataMember]
        public VolumeImageComponents VolumeImageComponents { get; set; }

        /// <summary>
        /// Gets or sets whether the writable version of the image is kept.
        /// </summary>
        [DataMember]
        public bool IsPinned { get; set; }

        /// <summary>
        /// Gets or sets whether the image is out of date and waits to be deleted.
        /// </summary>
        [DataMember]
        public bool IsObsolete { get; set; }

        /// <summary>
        /// Gets or sets whether the image is left out of the recovery points shown to the user.
        /// </summary>
        [DataMember]
        public bool IsHidden { get; set; }
    }
}
