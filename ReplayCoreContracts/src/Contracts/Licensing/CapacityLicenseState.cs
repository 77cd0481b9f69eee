using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// Where the use of a capacity licence stands against its limit.
    /// </summary>
    [DataContract(Name = "capacityLicenseState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum CapacityLicenseState
    {
        [EnumMember]
        Available = 0,

        [EnumMember]
        AboutToExceedLimit = 1,

        [EnumMember]
        LimitExceeded = 2,

        [EnumMember]
        AboutToExceedHardLimit = 3,
    }
}
