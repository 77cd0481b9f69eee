using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// Whether a licence notification is about the Core or an agent.
    /// </summary>
    [DataContract(Name = "licenseKind", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum LicenseKind
    {
        [EnumMember]
        Core = 0,

        [EnumMember]
        Agent = 1,
    }
}
