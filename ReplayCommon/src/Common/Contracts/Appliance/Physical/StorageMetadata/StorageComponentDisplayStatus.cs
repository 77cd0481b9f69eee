using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    [DataContract(Name = "storageComponentDisplayStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum StorageComponentDisplayStatus
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Healthy = 1,

        [EnumMember]
        Rebuilding = 2,

        [EnumMember]
        Syncing = 3,

        [EnumMember]
        Degraded = 4,

        [EnumMember]
        Failed = 5,

        /// <summary>
        /// The same as <see cref="Healthy"/>.
        /// </summary>
        Online = Healthy,

        /// <summary>
        /// The same as <see cref="Degraded"/>: the worst status but one.
        /// </summary>
        Warning = Degraded,

        /// <summary>
        /// The same as <see cref="Failed"/>: the worst status.
        /// </summary>
        Critical = Failed
    }
}
