/*
 * Job kinds sent by member name, since each member is an EnumMember without a Value, so renaming
 * one changes what clients receive. Normal and NORMAL are separate values, 9 and 10.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public enum BackgroundJobKind
    {
        [EnumMember]
        Active = 0,

        [EnumMember]
        Automatic = 1,

        [EnumMember]
        Auxiliary = 2,

        [EnumMember]
        ImmediatelyRunning = 3,

        [EnumMember]
        Atomic = 4,

        [EnumMember]
        ParentJob = 5,

        /// <summary>
        /// Composite through DDS (6 to 18) have no same-named member in BackgroundJobKindFlags.
        /// </summary>
        [EnumMember]
        Composite = 6,

        [EnumMember]
        Maintenence = 7,

        [EnumMember]
        Default = 8,

        [EnumMember]
        Normal = 9,

        [EnumMember]
        NORMAL = 10,

        [EnumMember]
        Regular = 11,

        [EnumMember]
        Long = 12,

        [EnumMember]
        ShortTerm = 13,

        [EnumMember]
        MainJob = 14,

        [EnumMember]
        NonComplex = 15,

        [EnumMember]
        Other = 16,

        [EnumMember]
        Work = 17,

        [EnumMember]
        DDS = 18,

        /// <summary>
        /// Agent through MasterConfigurationJob (19 to 22) match the flags 64 to 512.
        /// </summary>
        [EnumMember]
        Agent = 19,

        [EnumMember]
        Core = 20,

        [EnumMember]
        BackupMonitoringJob = 21,

        [EnumMember]
        MasterConfigurationJob = 22
    }
}
