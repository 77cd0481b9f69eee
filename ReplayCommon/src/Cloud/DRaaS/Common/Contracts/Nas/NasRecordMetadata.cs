using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Cloud.DRaaS.Common.Contracts.Nas
{
    /// <summary>
    /// The metadata of one record in the cloud storage: its original size with the mode bits (bit 24: compressed,
    /// bit 25: all zeros), the size of its compressed data, and its dedupe key.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Wire structure")]
    public struct NasRecordMetadata
    {
        public uint OriginalSizeAndMode;

        public uint CompressedSize;

        public NasDedupeKey DedupeKey;
    }
}
