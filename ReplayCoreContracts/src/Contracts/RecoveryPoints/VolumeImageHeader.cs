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

        [DataMember(Order = 1)]
        public VolumeName Name { get; set; }

        [DataMember(Order = 2)]
        public string DisplayName { get; set; }

        [DataMember(Order = 3)]
        public ReplayInfo ReplayInfo { get; set; }

        /// <summary>
        /// Gets or sets the metadata of the machine at the time the image was taken.
        /// </summary>
        [DataMember(Order = 4)]
        public AgentMetadata Metadata { get; set; }

        [DataMember(Order = 5)]
        public VolumeImageComponents VolumeImageComponents { get; set; }

        /// <summary>
        /// Gets or sets whether the writable version of the image is kept.
        /// </summary>
        [DataMember(Order = 6)]
        public bool IsPinned { get; set; }

        /// <summary>
        /// Gets or sets whether the image is out of date and waits to be deleted.
        /// </summary>
        [DataMember(Order = 7)]
        public bool IsObsolete { get; set; }

        /// <summary>
        /// Gets or sets whether the image is left out of the recovery points shown to the user.
        /// </summary>
        [DataMember(Order = 8)]
        public bool IsHidden { get; set; }
    }
}
