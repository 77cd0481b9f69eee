using System.Runtime.Serialization;

namespace Replay.Core.Contracts.HyperV.RelatedServers
{
    /// <summary>
    /// How a server relates to a volume of a Hyper-V virtual machine.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ServerRelationType
    {
        [EnumMember]
        HyperVServer,

        [EnumMember]
        SmbServer,

        [EnumMember]
        Csv
    }
}
