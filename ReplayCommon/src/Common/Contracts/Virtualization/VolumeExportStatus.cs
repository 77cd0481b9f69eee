using System;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// How far the export of one volume to a virtual machine has gone.
    /// </summary>
    public class VolumeExportStatus
    {
        public ExportPhase ExportPhase { get; set; }

        public ulong BytesProcessed { get; set; }

        public ulong BytesToProcess { get; set; }

        /// <summary>
        /// Why the export of the volume failed; null while it has not.
        /// </summary>
        public Exception FailureReason { get; set; }
    }
}
