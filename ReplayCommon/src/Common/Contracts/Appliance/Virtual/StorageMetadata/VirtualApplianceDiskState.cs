/*
 * Serialized states of an appliance disk. Unknown is first, so it has value zero and is the state
 * a descriptor reports when nothing sets it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Provisioning;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    [DataContract(Name = "virtualApplianceDiskState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum VirtualApplianceDiskState
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Online,

        [EnumMember]
        Offline,

        [EnumMember]
        Attached,

        [EnumMember]
        Detached
    }
}
