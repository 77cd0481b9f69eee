/*
 * Serialized choices of how a Hyper-V snapshot is taken, ranging from requiring VSS or application
 * consistency to crash-consistent snapshots.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    [DataContract(Name = "hyperVSnapshotConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum HyperVSnapshotConfiguration
    {
        /// <summary>
        /// Members serialize by name because EnumMember sets no Value, so renaming any of them
        /// breaks stored or exchanged values.
        /// </summary>
        [EnumMember]
        VssRequired,

        [EnumMember]
        RequiredApplicationConsistency,

        [EnumMember]
        RequiredCrashConsistencyFallbackToVmwareStyle,

        [EnumMember]
        VmwareStyleCrashConsistency,

        [EnumMember]
        CrashConsistentSnapshot
    }
}
