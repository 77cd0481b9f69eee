namespace Replay.Core.Implementation.RecoveryPoints
{
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    /// <summary>
    /// Caches the header read from the snapshot together with a light copy of it. Both fields are
    /// only assigned under _lock, so the light copy always comes from the cached header.
    /// </summary>
    public class DvmVolumeImageHeaderHolder : IVolumeImageHeaderHolder
    {
        private readonly IImplementationDependentVolumeSnapshot _volumeSnapshot;
        private VolumeImageHeader _volumeImageHeader;
        private VolumeImageHeaderLight _volumeImageHeaderLight;
        private readonly object _lock = new object();

        public DvmVolumeImageHeaderHolder(IImplementationDependentVolumeSnapshot volumeSnapshot)
        {
            _volumeSnapshot = volumeSnapshot;
        }

        public VolumeImageHeader ReadVolumeImageHeader()
        {
            lock (_lock)
            {
                // The snapshot is read only while nothing is cached. If ReadHeader returns null,
                // nothing is cached and the next call reads again.
                if (_volumeImageHeader == null)
                {
                    _volumeImageHeader = _volumeSnapshot.ReadHeader();
                }

                if (_volumeImageHeaderLight == null && _volumeImageHeader != null)
                {
                    _volumeImageHeaderLight = new VolumeImageHeaderLight
                    {
                        DisplayName = _volumeImageHeader.DisplayName,
                        Name = _volumeImageHeader.Name,
                        ReplayInfo = _volumeImageHeader.ReplayInfo,
                        AgentId = _volumeImageHeader.Metadata.AgentId
                    };
                }
            }

            return _volumeImageHeader;
        }

        public VolumeImageHeaderLight ReadVolumeImageHeaderLight()
        {
            // The unlocked check skips the lock once the light header exists. The second check
            // under the lock stops two threads from both loading it. The result stays null if the
            // snapshot has no header.
            if (_volumeImageHeaderLight == null)
            {
                lock (_lock)
                {
                    if (_volumeImageHeaderLight == null)
                    {
                        ReadVolumeImageHeader();
                    }
                }
            }

            return _volumeImageHeaderLight;
        }

        public void WriteVolumeImageHeader(VolumeImageHeader volumeImageHeader)
        {
            lock (_lock)
            {
                // The lock is held through WriteHeader, so concurrent writes cannot leave the
                // cache and the snapshot holding different headers.
                _volumeImageHeader = volumeImageHeader;
                _volumeImageHeaderLight = new VolumeImageHeaderLight
                {
                    DisplayName = _volumeImageHeader.DisplayName,
                    Name = _volumeImageHeader.Name,
                    ReplayInfo = _volumeImageHeader.ReplayInfo,
                    AgentId = _volumeImageHeader.Metadata.AgentId
                };

                _volumeSnapshot.WriteHeader(volumeImageHeader);
            }
        }
    }
}
