/*
 * Reads and writes a volume image's full and light headers through an O3E-based volume snapshot.
 * Writing derives the light header from the full one, so the two stay consistent.
 */
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    public class O3EVolumeImageHeaderHolder : IVolumeImageHeaderHolder
    {
        private readonly IO3EBasedVolumeSnapshot _volumeSnapshot;

        public O3EVolumeImageHeaderHolder(IO3EBasedVolumeSnapshot volumeSnapshot)
        {
            _volumeSnapshot = volumeSnapshot;
        }

        public VolumeImageHeader ReadVolumeImageHeader()
        {
            return _volumeSnapshot.ReadHeader();
        }

        public VolumeImageHeaderLight ReadVolumeImageHeaderLight()
        {
            return _volumeSnapshot.ReadHeaderLight();
        }

        public void WriteVolumeImageHeader(VolumeImageHeader volumeImageHeader)
        {
            // The light header is built before anything is written. If Metadata is not
            // CommonSummaryMetadata, the cast throws and neither header is stored.
            VolumeImageHeaderLight volumeImageHeaderLight = new VolumeImageHeaderLight()
            {
                DisplayName = volumeImageHeader.DisplayName,
                Name = volumeImageHeader.Name,
                ReplayInfo = volumeImageHeader.ReplayInfo,
                AgentId = ((CommonSummaryMetadata)volumeImageHeader.Metadata).AgentId
            };

            // The full header is written before the light one, which the loader reads when
            // creating images.
            _volumeSnapshot.WriteHeader(volumeImageHeader);
            _volumeSnapshot.WriteHeaderLight(volumeImageHeaderLight);
        }
    }
}
