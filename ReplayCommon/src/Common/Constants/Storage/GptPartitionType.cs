using System;

namespace Replay.Common.Constants.Storage
{
    /// <summary>
    /// Partition type GUIDs of the GUID partition table.
    /// </summary>
    public static class GptPartitionType
    {
        /// <summary>
        /// No type (an unused entry, or a type that could not be read).
        /// </summary>
        public static readonly Guid UnknownPartition = Guid.Empty;

        public static readonly Guid PartitionEfiSystem = new Guid("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");

        public static readonly Guid PartitionMsftReserved = new Guid("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");

        public static readonly Guid PartitionBasicData = new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");

        public static readonly Guid PartitionLdmMetadata = new Guid("5808C8AA-7E8F-42E0-85D2-E1E90434CFB3");

        public static readonly Guid PartitionLdmData = new Guid("AF9B60A0-1431-4F62-BC68-3311714A69AD");

        public static readonly Guid PartitionMsftRecovery = new Guid("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC");

        public static readonly Guid PartitionStorageSpaces = new Guid("E75CAF8F-F680-4CEE-AFA3-B001E56EFC2D");
    }
}
