// Stand-in for the native dedupe volume manager engine, which can't be had here.
using System.Runtime.InteropServices;

namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// The engine's metadata of one record; laid out like Contracts.DedupeVolumeManager.RecordMetadata.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DvmMetadataRecord
    {
        public ulong DedupeHash;

        public uint IntegrityChecksum;

        public uint Size;
    }
}
