/*
 * Adapts an O3E-based volume snapshot to IVolumeImageHeaderHolder. Reads pass straight through to
 * the snapshot's full or light header. A write stores the full header and also a light header
 * derived from it, so the two stay in step.
 */
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E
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
            // The light copy takes DisplayName, Name, ReplayInfo and the metadata's AgentId, and
            // the full header is written before the light one.
            var volumeImageHeaderLight = new VolumeImageHeaderLight
            {
                DisplayName = volumeImageHeader.DisplayName,
                Name = volumeImageHeader.Name,
                ReplayInfo = volumeImageHeader.ReplayInfo,
                AgentId = volumeImageHeader.Metadata.AgentId
            };
            _volumeSnapshot.WriteHeader(volumeImageHeader);
            _volumeSnapshot.WriteHeaderLight(volumeImageHeaderLight);
        }
    }
}
