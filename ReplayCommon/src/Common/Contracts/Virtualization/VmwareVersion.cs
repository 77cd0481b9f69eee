using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The VMware Workstation version (virtual hardware generation) an exported machine is made for.
    /// </summary>
    [DataContract(Name = "vmwareVersion", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum VmwareVersion
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Version7 = 7,

        [EnumMember]
        Version8 = 8,

        [EnumMember]
        Version9 = 9,

        [EnumMember]
        Version10 = 10,

        [EnumMember]
        Version11 = 11,

        [EnumMember]
        Version12 = 12,
    }
}
