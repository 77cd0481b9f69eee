using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// Partition type GUIDs of GPT disks (as the storage management API reports them in GptType).
    /// </summary>
    public static class GptPartitionGuidTypes
    {
        /// <summary>The EFI system partition.</summary>
        public static readonly Guid SystemPartition = new Guid("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");

        /// <summary>The Windows recovery environment partition.</summary>
        public static readonly Guid MicrosoftRecovery = new Guid("de94bba4-06d1-4d40-a16a-bfd50179d6ac");
    }
}
