using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract(Name = "targetComponentTypes", Namespace = "http://ralridor.com/management/api/2010/05")]
    [Flags]
    public enum TargetComponentTypes
    {
        [EnumMember]
        None,

        [EnumMember]
        Exchange,

        [EnumMember]
        Sql
    }
}
