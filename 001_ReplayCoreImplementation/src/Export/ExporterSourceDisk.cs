using Replay.Common.Implementation.VolumesAndDisksWorker;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// A disk of the machine an exporter exports, as a recovery point describes it.
    /// </summary>
    public class ExporterSourceDisk : WorkerSourceDisk
    {
        public ExporterSourceDisk(IRecoveryPointDiskMetadata diskMetadata)
        {
            // Metadata below hides the base property, so both are set for code that reads it through the base type.
            base.Metadata = diskMetadata;
            Metadata = diskMetadata;
        }

        public new IRecoveryPointDiskMetadata Metadata { get; private set; }
    }
}
