/*
 * A data contract enum with one member, Undefined = 0, which is also the default of any CoreStatus
 * field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    [DataContract(Name = "coreStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum CoreStatus
    {
        [EnumMember]
        Undefined = 0
    }
}
