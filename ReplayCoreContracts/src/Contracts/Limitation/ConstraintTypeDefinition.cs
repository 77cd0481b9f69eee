/*
 * Lists the kinds of constraint whose states ILimitedValuesHelper.GetConstraintStates can be asked
 * for. The members take implicit values from 0 upward in declaration order, so inserting or
 * reordering one shifts the numbers of every later member, while the data contract sends each
 * member by its name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    [DataContract(Name = "constraintTypeDefinition", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ConstraintTypeDefinition
    {
        /// <summary>
        /// Attachability is 0, the default of an unset value.
        /// </summary>
        [EnumMember]
        Attachability,

        [EnumMember]
        Mountability,

        [EnumMember]
        Exchange,

        [EnumMember]
        SQL,

        [EnumMember]
        MasterReplicationCores,

        [EnumMember]
        SlaveReplicationCores,

        [EnumMember]
        VirtualStandbyExportedAgents,

        [EnumMember]
        EncryptionKeys,

        [EnumMember]
        SimultaneousRollups,

        [EnumMember]
        RepositorySize,

        [EnumMember]
        MinimumSnapshotInterval,

        [EnumMember]
        MaximumSnapshotsPerDay,

        [EnumMember]
        RepositoryTypeLocal,

        [EnumMember]
        NumberOfRepositories,

        [EnumMember]
        O3ERepositoryOfRemote,

        [EnumMember]
        RetentionPolicy,

        /// <summary>
        /// ArchiveToCloud, the last member, is 16.
        /// </summary>
        [EnumMember]
        ArchiveToCloud
    }
}
