using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup.Locations
{
    /// <summary>
    /// What an archive job does with what an earlier archive left at the location.
    /// </summary>
    [DataContract(Name = "segmentRecycleAction", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum SegmentRecycleAction
    {
        /// <summary>
        /// Adds to the archive at the location (incremental archive).
        /// </summary>
        [EnumMember]
        Archive,

        /// <summary>
        /// Writes only what changed since the previous segments of the archive.
        /// </summary>
        [EnumMember]
        DeltaSegments,

        /// <summary>
        /// Replaces the archive of this core at the location.
        /// </summary>
        [EnumMember]
        ReplaceThisCore,

        /// <summary>
        /// Erases everything at the location first.
        /// </summary>
        [EnumMember]
        EraseCompletely
    }
}
