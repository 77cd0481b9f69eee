using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// A record's checksum key: the 32 bytes of its SHA-256, read as four 64-bit words.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "C style")]
    public struct ChecksumKey
    {
        public ulong Key1;

        public ulong Key2;

        public ulong Key3;

        public ulong Key4;
    }
}
