/*
 * Bit flags, stored as a uint, for the options of a restore; members combine with bitwise OR, each
 * named option holding its own bit from 0x1 to 0x800.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    /// <summary>
    /// Options of the agent's restore of one volume or disk.
    /// </summary>
    [DataContract(Name = "rollbackFlags", Namespace = "http://ralridor.com/management/api/2010/05")]
    [Flags]
    public enum RollbackFlags : uint
    {
        /// <summary>
        /// None is zero, the value with no option set; for example ForceDismount | OverwriteChanges
        /// is 0x3.
        /// </summary>
        [EnumMember] None = 0,
        [EnumMember] ForceDismount = 0x1,
        [EnumMember] OverwriteChanges = 0x2,
        [EnumMember] ForceRollFwd = 0x4,
        [EnumMember] CompareSignatures = 0x8,
        [EnumMember] PartialRollback = 0x10,
        [EnumMember] DisableInstantRollback = 0x20,
        [EnumMember] DisableNetworkOnReboot = 0x40,
        [EnumMember] NoAutoSSPCheck = 0x80,
        [EnumMember] SetVmBoid = 0x100,
        [EnumMember] DisableQuotasOnVolumeToRollback = 0x200,
        [EnumMember] FixAADSharedPacket = 0x400,
        [EnumMember] CleanupJob = 0x800
    }
}
