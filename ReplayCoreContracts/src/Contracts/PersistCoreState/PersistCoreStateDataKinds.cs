using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.PersistCoreState
{
    [Flags]
    [DataContract(Name = "persistCoreStateDataKinds", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum PersistCoreStateDataKinds
    {
        [EnumMember]
        None = 0,
    }
}
