namespace Replay.Common.Containers.Contracts.Buffers
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The dedupe key of a record: the bytes of its metadata from the integrity checksum on (checksum and size).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct O3EDedupeKey
    {
        public uint IntegrityChecksum;

        public uint Size;
    }
}
