/*
 * Lists the kinds of work a rollup plan can be made for.
 */
namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// What is done with the recovery points of a granularity cell.
    /// </summary>
    [DataContract]
    public enum RollupOperation
    {
        /// <summary>
        /// With EnumMember and no Value, the member name is written when serialized, so renaming a
        /// member changes the serialized form even though the numbers stay fixed.
        /// </summary>
        [EnumMember]
        Rollup = 0,

        [EnumMember]
        Full = 1,

        [EnumMember]
        AdHoc = 2,

        [EnumMember]
        Merge = 3,

        [EnumMember]
        Delete = 4,

        [EnumMember]
        MaterializeReference = 5,

        [EnumMember]
        AdHocDelete = 6,

        [EnumMember]
        AdHocChainDelete = 7,

        [EnumMember]
        AdHocDeleteThroughMerge = 8,

        [EnumMember]
        RemoteDelete = 9,

        [EnumMember]
        ReplicationRollup = 10,

        [EnumMember]
        RollupVhdMethodBasedVolumeImages = 11,

        [EnumMember]
        RollupAndMergeVhdMethodBasedVolumeImages = 12
    }
}
