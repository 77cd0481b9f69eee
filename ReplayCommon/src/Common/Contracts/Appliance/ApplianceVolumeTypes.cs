/*
 * Marks the roles an appliance volume plays as bit flags, one bit per role from 1 to 128, with
 * several alias names sharing each bit so a value can be tested under any of them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance
{
    [DataContract(Name = "applianceVolumeTypes", Namespace = "http://ralridor.com/management/api/2010/05")]
    [Flags]
    public enum ApplianceVolumeTypes
    {
        /// <summary>
        /// Zero; HasFlag(None) is true for every value, so test for it with equality.
        /// </summary>
        [EnumMember]
        None = 0,

        [EnumMember]
        BootVolume = 1,

        [EnumMember]
        RestoreVolume = 2,

        [EnumMember]
        Repository = 4,

        /// <summary>
        /// Alias of Repository, value 4: a value cannot tell these names apart, and ToString of 4
        /// may give any of them.
        /// </summary>
        [EnumMember]
        Dvm = Repository,

        [EnumMember]
        LocalRepository = Repository,

        [EnumMember]
        ClientRepository = Repository,

        [EnumMember]
        ProtectedServerVolume = Repository,

        [EnumMember]
        VirtualReserved = 8,

        [EnumMember]
        VirtualStandby = VirtualReserved,

        [EnumMember]
        VirtualReservedVolume = VirtualReserved,

        [EnumMember]
        Backup = 16,

        [EnumMember]
        WindowsBackup = Backup,

        [EnumMember]
        BackupData = Backup,

        [EnumMember]
        BackupVolume = Backup,

        [EnumMember]
        Rasr = 32,

        [EnumMember]
        RasrData = Rasr,

        [EnumMember]
        RasrVolume = Rasr,

        /// <summary>
        /// Both bits set, 16 | 32 = 48; a volume with both roles matches HasFlag of Backup and of
        /// Rasr.
        /// </summary>
        [EnumMember]
        BackupAndRasrVolume = Backup | Rasr,

        [EnumMember]
        FileShare = 64,

        [EnumMember]
        Cache = 128
    }
}
