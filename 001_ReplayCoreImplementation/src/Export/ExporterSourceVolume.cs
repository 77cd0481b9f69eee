/*
 * Wraps a recovery point's volume metadata as a worker source volume, exposes its volume image,
 * and holds optional read-only and writable mounts that are released on dispose.
 */
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Common.Implementation.VolumesAndDisksWorker;

namespace Replay.Core.Implementation.Export
{
    public class ExporterSourceVolume : WorkerSourceVolume
    {
        public ExporterSourceVolume(IRecoveryPointVolumeMetadata volumeMetadata)
        {
            // Both assignments are needed because the typed Metadata hides the base property, so
            // base-class code and callers see the same object.
            base.Metadata = volumeMetadata;
            Metadata = volumeMetadata;
            VolumeImage = volumeMetadata.VolumeImage;
        }

        public new IRecoveryPointVolumeMetadata Metadata { get; private set; }
        public IVolumeImage VolumeImage { get; private set; }
        public IVolumeImageReadOnlyMount ReadOnlyMount { get; set; }
        public IVolumeImageWritableMount WritableMount { get; set; }

        protected override void Dispose(bool disposing)
        {
            // Nulling each mount after disposing it makes a second Dispose call skip it.
            if (ReadOnlyMount != null)
            {
                ReadOnlyMount.Dispose();
                ReadOnlyMount = null;
            }

            if (WritableMount != null)
            {
                WritableMount.Dispose();
                WritableMount = null;
            }

            base.Dispose(disposing);
        }
    }
}
