using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical
{
    /// <summary>
    /// The RAID level of a virtual disk of the appliance's RAID controller.
    /// </summary>
    [DataContract(Name = "raidType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum RaidType
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Raid0 = 1,

        [EnumMember]
        Raid1 = 2,

        [EnumMember]
        Raid5 = 3,

        [EnumMember]
        Raid6 = 4,

        [EnumMember]
        Raid10 = 5,

        [EnumMember]
        Raid50 = 6,

        [EnumMember]
        Raid60 = 7
    }
}
