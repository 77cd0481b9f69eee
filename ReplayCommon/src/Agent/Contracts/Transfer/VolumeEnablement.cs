/*
 * Two-state wire enum; with no EnumMember values, each member travels by its name, Enabled or
 * Disabled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "volumeEnablement", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum VolumeEnablement
    {
        [EnumMember]
        Enabled,

        [EnumMember]
        Disabled
    }
}
