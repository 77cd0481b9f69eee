namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    using System;

    /// <summary>
    /// The kind of a partition, as its partition type tells.
    /// </summary>
    public enum PartitionType
    {
        UnknownPartition = 0,

        /// <summary>
        /// The EFI system partition.
        /// </summary>
        EfiSystem = 1,

        Esp = 2,

        /// <summary>
        /// The Microsoft reserved partition.
        /// </summary>
        Msr = 3,

        PartitionMsftReserved = 4,

        PartitionStorageSpaces = 5,

        Hidden = 6,

        Swap = 7
    }
}
