/*
 * Wraps one repository backing file. Its id and specification come from the configuration object,
 * and mount state, capacity and mount operations come from the dedupe file system. Usage
 * statistics are fetched from the repository by the file system's device id on each access.
 */
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    public class RepositoryFile : IRepositoryFile
    {
        readonly IDvmRepositoryInternal _repository;
        readonly RepositoryFileConfiguration _fileConfiguration;
        readonly IDedupeFileSystem _dedupeFileSystem;

        public RepositoryFile(IDvmRepositoryInternal repository, RepositoryFileConfiguration fileConfiguration, IDedupeFileSystem dedupeFileSystem)
        {
            _repository = repository;
            _fileConfiguration = fileConfiguration;
            _dedupeFileSystem = dedupeFileSystem;
        }

        public System.Guid Id => _fileConfiguration.Id;

        public bool IsMounted => _dedupeFileSystem.IsMounted;

        public bool IsNetworkLocation => Specification.IsNetworkSpecification;

        /// <summary>
        /// The setter writes through to the configuration object, so the new specification is
        /// visible to anyone holding that configuration.
        /// </summary>
        public RepositoryFileSpecification Specification
        {
            get { return _fileConfiguration.Specification; }
            set { _fileConfiguration.Specification = value; }
        }

        public RepositoryFileStats Statistics
        {
            get
            {
                // Queried anew on every access; a null result yields an empty RepositoryFileStats
                // instead of null.
                var statistics = _repository.GetStatisticsForFileSystem(_dedupeFileSystem.FileSystemDeviceId);

                if (statistics != null)
                {
                    return new RepositoryFileStats(statistics);
                }

                return new RepositoryFileStats();
            }
        }

        /// <summary>
        /// Total size in bytes from the file system's geometry, for example 1,000,000 sectors of
        /// 512 bytes gives 512,000,000.
        /// </summary>
        public ulong Capacity => _dedupeFileSystem.TotalSectors * _dedupeFileSystem.SectorSize;

        public ulong Available
        {
            get
            {
                // Read once so the total, allocated and sector-size values come from the same
                // snapshot.
                var statistics = Statistics;

                // Unlike Capacity, this uses repository statistics. For example, 1,000 total
                // sectors and 400 allocated at 512 bytes give 307,200 free bytes.
                return (statistics.TotalSectors - statistics.AllocatedSectors) * statistics.SectorSize;
            }
        }

        public void Reformat()
        {
            _dedupeFileSystem.Reformat();
        }

        public void Mount()
        {
            _dedupeFileSystem.Mount();
        }

        public void Unmount()
        {
            _dedupeFileSystem.Unmount();
        }

        /// <summary>
        /// Statistics is fetched again here, so the stats in the result reflect the moment GetInfo
        /// runs.
        /// </summary>
        public RepositoryFileInfo GetInfo()
        {
            return new RepositoryFileInfo
            {
                Specification = Specification,
                Stats = Statistics,
                Id = Id
            };
        }
    }
}
