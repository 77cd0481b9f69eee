using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// Findings of a quick validity check of a file system's stored data.
    /// </summary>
    [Flags]
    [DataContract]
    public enum FileSystemCheckResults
    {
        [EnumMember] Valid = 0,
        [EnumMember] InvalidDeviceId = 1,
        [EnumMember] InvalidHeader = 2,
        [EnumMember] NotUnmountedCleanly = 4
    }
}
