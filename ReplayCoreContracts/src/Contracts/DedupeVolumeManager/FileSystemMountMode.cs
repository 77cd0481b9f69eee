/*
 * Two ways to mount a dedupe file system; ReadWrite is the default value, zero.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    [DataContract]
    public enum FileSystemMountMode
    {
        [EnumMember] ReadWrite,
        [EnumMember] ReadOnly
    }
}
