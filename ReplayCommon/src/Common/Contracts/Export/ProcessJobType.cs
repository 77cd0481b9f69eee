using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Export
{
    /// <summary>
    /// The kind of job a virtual disk library proxy process works for.
    /// </summary>
    [DataContract(Name = "processJobType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ProcessJobType
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Transfer,

        [EnumMember]
        Export,

        [EnumMember]
        Rollback,

        [EnumMember]
        InternalOrganizationReportCommand,
    }
}
