/*
 * Data-contract enum with two members, Rrc and Urc; Rrc is 0, so an unset RollbackTarget.RrcType
 * reads as Rrc.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Rollback
{
    [DataContract(Name = "rrcType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum RrcType
    {
        [EnumMember]
        Rrc,

        [EnumMember]
        Urc
    }
}
