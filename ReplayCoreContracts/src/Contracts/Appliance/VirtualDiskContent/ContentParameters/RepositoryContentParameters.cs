/*
 * Content parameters naming the repository a new volume holds, by id and by display name, plus a
 * replication-only flag; the volume type is always Repository.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance;

namespace Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters
{
    [DataContract(Name = "repositoryContentParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RepositoryContentParameters : VirtualDiskContentParameters
    {
        [DataMember(Name = "repositoryId")]
        public string RepositoryId { get; set; }

        [DataMember(Name = "repositoryName")]
        public string RepositoryName { get; set; }

        [DataMember(Name = "isReplicationOnly")]
        public bool IsReplicationOnly { get; set; }

        /// <summary>
        /// Fixed per class and not serialized, so it can never disagree with the concrete type that
        /// was deserialized.
        /// </summary>
        public override ApplianceVolumeTypes ApplianceVolumeType
        {
            get { return ApplianceVolumeTypes.Repository; }
        }
    }
}
