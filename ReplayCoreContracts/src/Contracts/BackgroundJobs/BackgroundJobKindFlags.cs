/*
 * Bit flags for filtering by job kind; each kind is one power of two from 1 to 512, so several
 * combine with |.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// Flags named like the members of <see cref="BackgroundJobKind"/>; BackgroundJobKindHelper pairs them by name.
    /// </summary>
    [Flags]
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public enum BackgroundJobKindFlags
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        Active = 1,

        [EnumMember]
        Automatic = 2,

        [EnumMember]
        Auxiliary = 4,

        [EnumMember]
        ImmediatelyRunning = 8,

        [EnumMember]
        Atomic = 16,

        [EnumMember]
        ParentJob = 32,

        [EnumMember]
        Agent = 64,

        [EnumMember]
        Core = 128,

        [EnumMember]
        BackupMonitoringJob = 256,

        [EnumMember]
        MasterConfigurationJob = 512,

        /// <summary>
        /// Sum of all ten bits, 1023; a new flag must be added here too, or All leaves it out.
        /// </summary>
        [EnumMember]
        All = Active | Automatic | Auxiliary | ImmediatelyRunning | Atomic | ParentJob | Agent | Core | BackupMonitoringJob | MasterConfigurationJob,

        /// <summary>
        /// Alias of None without EnumMember, so only None belongs to the data contract.
        /// </summary>
        Unspecified = None
    }
}
