using System;
using Replay.Common.Constants.Storage;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.Utilities.Converters
{
    /// <summary>
    /// Maps the type GUID of a GUID partition table entry to the partition type that volume metadata carries.
    /// </summary>
    public static class GptPartitionTypeConverter
    {
        /// <summary>
        /// The partition type of a GPT type GUID; a type with no counterpart (basic data, LDM, an unknown GUID) gives UnknownPartition.
        /// </summary>
        public static PartitionType ToMbrPartitionType(Guid gptPartitionType)
        {
            if (gptPartitionType == GptPartitionType.PartitionEfiSystem)
            {
                return PartitionType.EfiSystem;
            }

            if (gptPartitionType == GptPartitionType.PartitionMsftReserved)
            {
                return PartitionType.Msr;
            }

            if (gptPartitionType == GptPartitionType.PartitionStorageSpaces)
            {
                return PartitionType.PartitionStorageSpaces;
            }

            if (gptPartitionType == GptPartitionType.PartitionMsftRecovery)
            {
                return PartitionType.Hidden;
            }

            return PartitionType.UnknownPartition;
        }
    }
}
