/*
 * Holds the details of one recovery point as a data contract: its identity, agent, timestamps,
 * size, status, combined check states and lock flags. Its volume images appear both as one
 * VolumeImageInfo list and grouped in VolumeGroupInfo items, each of which has its own image list
 * and components.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Repositories;
    using Replay.Common.Contracts.ShadowCopy;
    using Replay.Core.Contracts.RecoveryPoints.Components;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    /// <summary>
    /// The details of a recovery point.
    /// </summary>
    [DataContract]
    public class RecoveryPointInfo
    {
        /// <summary>
        /// Fills the three collections so that a newly built object has none of them null;
        /// AgentVolumes stays null until it is set. The data contract serializer does not run this
        /// constructor when it reads an object, so a member missing from the payload stays null.
        /// </summary>
        public RecoveryPointInfo()
        {
            VolumeImages = new VolumeImageInfoCollection();
            EncryptionKeyIds = new List<string>();
            VolumeGroupInfos = new VolumeGroupInfoCollection();
        }

        /// <summary>
        /// No member has an Order, so the serializer writes them in alphabetical order of name;
        /// renaming a property moves it and changes its wire name.
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public Guid AgentId { get; set; }

        [DataMember]
        public string AgentDisplayName { get; set; }

        [DataMember]
        public string AgentHostName { get; set; }

        [DataMember]
        public DateTime DateTimestamp { get; set; }

        [DataMember]
        public DateTime LastModified { get; set; }

        [DataMember]
        public VolumesCollection AgentVolumes { get; set; }

        [DataMember]
        public bool IsFromEC2Instance { get; set; }

        [DataMember]
        public bool IsLegacy { get; set; }

        [DataMember]
        public bool IsSuitableForExport { get; set; }

        [DataMember]
        public bool IsAgentless { get; set; }

        [DataMember]
        public VolumeImageInfoCollection VolumeImages { get; set; }

        [DataMember]
        public List<string> EncryptionKeyIds { get; set; }

        [DataMember]
        public ulong Size { get; set; }

        [DataMember]
        public RecoveryPointStatus Status { get; set; }

        /// <summary>
        /// The checks and merges done on the point's volume images, all images' states together.
        /// </summary>
        [DataMember]
        public RecoveryPointComponentStates State { get; set; }

        [DataMember]
        public RepositoryType RepositoryType { get; set; }

        /// <summary>
        /// IsLocked, IsWriteLocked and LockPurposeFlags are separate members, each set on its own;
        /// setting one does not change the others.
        /// </summary>
        [DataMember]
        public bool IsLocked { get; set; }

        [DataMember]
        public bool IsRelocated { get; set; }

        [DataMember]
        public bool IsWriteLocked { get; set; }

        [DataMember]
        public VolumeImageLockPurposeFlags LockPurposeFlags { get; set; }

        [DataMember]
        public VolumeGroupInfoCollection VolumeGroupInfos { get; set; }
    }
}
