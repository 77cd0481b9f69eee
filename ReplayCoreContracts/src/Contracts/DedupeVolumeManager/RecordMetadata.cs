namespace Replay.Core.Contracts.DedupeVolumeManager
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The metadata of a record stored in a deduplication volume.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RecordMetadata
    {
    }
}
