using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// A record's dedupe key as the engine keeps it: the 16 bytes of its MD5, read as two 64-bit words.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "C style")]
    public struct DedupeKey
    {
        public ulong Key1;

        public ulong Key2;
    }
}
