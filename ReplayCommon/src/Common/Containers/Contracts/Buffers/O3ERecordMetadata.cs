namespace Replay.Common.Containers.Contracts.Buffers
{
    using System;
    using System.Runtime.InteropServices;
    using Replay.Common.O3E.Contracts.DvmCompatibility;

    /// <summary>
    /// The metadata of an O3E record: the dedupe-volume style metadata of its plain data, then the id of the record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct O3ERecordMetadata
    {
        public DvmRecordMetadata RecordMetadata;

        public ulong RecordId;
    }
}
