using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// The outcome of the last contact with the licence portal.
    /// </summary>
    [DataContract(Name = "phoneHomeSessionResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum PhoneHomeSessionResult
    {
        [EnumMember]
        NeverUpdated = 0,

        [EnumMember]
        InProgress = 1,

        [EnumMember]
        Success = 2,

        [EnumMember]
        Failed = 3,
    }
}
