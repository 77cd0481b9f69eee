using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.DvmRepository;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Caching;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;
using Replay.Core.Implementation.Utilities;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Encryption;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Deduplicated repository on a dedupe volume. Status moves Closed, Mounting, Mounted,
    /// Unmounting, Closed, with Error on failure. Mount and unmount run as tasks held in
    /// _currentTask, and members needing the live volume wait for Mounted or throw.
    /// </summary>
    [SuppressMessage(
        "Microsoft.Maintainability",
        "CA1506:AvoidExcessiveClassCoupling",
        Justification = "repositories do lots of things")]
    public sealed class DvmRepository :
        RepositoryBase<IVolumeStatistics, RepositoryConfiguration>, IDvmRepositoryInternal
    {
        /// <summary>
        /// Passed to the base class as StatisticsRefreshSeconds.
        /// </summary>
        private const int StatisticsRefreshSecondsValue = 1;
        /// <summary>
        /// Win32 sharing-violation code, checked in MountRepository.
        /// </summary>
        private const int ErrorSharingViolation = 32;

        /// <summary>
        /// {0} is the repository Id.
        /// </summary>
        private const string RepositoryCacheFileNameTemplate = "CachedFileSystemData_{0}.bin";

        private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Shared by all instances and handed to the availability helper.
        /// </summary>
        private static readonly IDirectoryWrapper _directoryWrapper = new DirectoryWrapper();
        /// <summary>
        /// Serialises the status checks and transitions in Mount and Unmount; the waits on the
        /// resulting tasks happen outside it.
        /// </summary>
        private readonly object _repositoryActionLock = new object();
        /// <summary>
        /// Guards _recalculateCompressionRatioTask and _lastCompressionRatio.
        /// </summary>
        private readonly object _recalculateCompressionRatioLock = new object();

        private readonly IConfigurationService _configurationService;
        private readonly IDedupeVolumeManager _dedupeVolumeManager;
        private readonly IBufferService _bufferService;
        private readonly IEncryptionKeyService _keyService;
        private readonly IFileVersionDataFactory _fileVersionDataFactory;
        private readonly IStagingAreaFactory _stagingAreaFactory;
        private readonly IRepositoryServiceValidationHelper _repositoryServiceValidationHelper;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IRepositoryFileSystemObjectFactory _repositoryFileSystemObjectFactory;
        private readonly IFileVersionIndexManagerFactory _fileVersionIndexManagerFactory;
        private readonly IRpfsFilesDeletionQueueFactory _deletionQueueFactory;
        private readonly IRepositoryOptimizationManager _repositoryOptimizationManager;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IRepositoryCleaner _cleaner;

        private volatile IRpfsFilesDeletionQueue _deletionQueue;
        private volatile IFileVersionIndexManager _fileVersionIndexManager;
        private IDedupeVolume _dedupeVolume;
        private IStagingArea _stagingArea;
        private RepositoryFileSystem _repositoryFileSystem;
        private List<IRepositoryFile> _files;
        /// <summary>
        /// Holds the latest mount or unmount task, not its continuation.
        /// </summary>
        private volatile Task _currentTask;
        private CachedVerifyDvmRepositoryAvailabilityHelper _verifyRepositoryLocationsHelper;
        /// <summary>
        /// Set by ReportFileSystemObjectError and cleared by MountRepository.
        /// </summary>
        private bool _integrityErrorDetected;
        private Task _recalculateCompressionRatioTask;
        /// <summary>
        /// Last computed ratio; stays 0 until the first background calculation finishes.
        /// </summary>
        private double _lastCompressionRatio;

        public DvmRepository(
            IConfigurationService configurationService,
            IDedupeVolumeManager dedupeVolumeManager,
            IBufferService bufferService,
            IEncryptionKeyService keyService,
            IStagingAreaFactory stagingAreaFactory,
            RepositoryConfiguration repositoryConfiguration,
            IWhiteLabelingService whiteLabelingService,
            IRpfsFilesDeletionQueueFactory deletionQueueFactory,
            IRepositoryServiceValidationHelper repositoryServiceValidationHelper,
            IRecoveryPointsProvider recoveryPointsProvider,
            IRepositoryFileSystemObjectFactory repositoryFileSystemObjectFactory,
            IFileVersionIndexManagerFactory fileVersionIndexManagerFactory,
            IRepositoryCleanerFactory cleanFactory,
            IEventGenerator eventGenerator,
            IRepositoryOptimizationManager repositoryOptimizationManager)
            : base(eventGenerator, configurationService, repositoryConfiguration)
        {
            _configurationService = configurationService;
            _dedupeVolumeManager = dedupeVolumeManager;
            _bufferService = bufferService;
            _keyService = keyService;
            _stagingAreaFactory = stagingAreaFactory;
            _whiteLabelingService = whiteLabelingService;
            _repositoryServiceValidationHelper = repositoryServiceValidationHelper;
            _repositoryFileSystemObjectFactory = repositoryFileSystemObjectFactory;
            _fileVersionIndexManagerFactory = fileVersionIndexManagerFactory;
            _deletionQueueFactory = deletionQueueFactory;
            _recoveryPointsProvider = recoveryPointsProvider;
            // The provider raises deletions for every repository, so the handler filters by Id.
            // The subscription is removed again in Dispose.
            _recoveryPointsProvider.RecoveryPointDeleted += RecoveryPointDeleted;
            _fileVersionDataFactory = new FileVersionDataFactory(this);
            _repositoryOptimizationManager = repositoryOptimizationManager;
            // Initialize receives this before _files, the availability helper and _cleaner are
            // assigned below.
            _repositoryOptimizationManager.Initialize(this);

            // Please initialize field inline if at all possible.

            _files = new List<IRepositoryFile>();
            _verifyRepositoryLocationsHelper = new CachedVerifyDvmRepositoryAvailabilityHelper(
                this, _repositoryServiceValidationHelper, _directoryWrapper);
            _cleaner = cleanFactory.Create(this);
        }

        public event EventHandler RepositoryContentsReset;

        public event EventHandler RepositoryWriteCachingPolicyChanged;

        /// <summary>
        /// Gets the repository name
        /// </summary>
        public override String Name
        {
            get { return Configuration.Specification.Name; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is replication only repository.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is replication only repository; otherwise, <c>false</c>.
        /// </value>
        public override bool IsReplicationOnly
        {
            get
            {
                return Configuration.Specification.IsReplicationOnlyRepository();
            }
        }

        /// <summary>
        /// Gets the repository identifier
        /// </summary>
        public override Guid Id
        {
            get { return Configuration.Id; }
        }

        /// <summary>
        /// Gets a value indicating whether [directory auto repair enabled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [directory auto repair enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool DirectoryAutoRepairEnabled
        {
            get { return Configuration.Specification.EnableDirectoryAutoRepair; }
        }

        /// <summary>
        /// Gets a value indicating whether this repository is network repository.
        /// </summary>
        /// <value>
        /// <c>true</c> if this repository is network; otherwise, <c>false</c>.
        /// </value>
        public bool IsNetworkRepository
        {
            get
            {
                // The repository counts as network if any one of its files is.
                return Configuration.FileConfigurations.Select(x => x.Specification).Any(x => x.IsNetworkSpecification);
            }
        }

        /// <summary>
        /// Gets the repository service type
        /// </summary>
        public override RepositoryType RepositoryType
        {
            get { return RepositoryType.RpfsRepository; }
        }

        /// <summary>
        /// Gets the repository cache data path.
        /// </summary>
        /// <value>
        /// The repository cache data path.
        /// </value>
        public string RepositoryCacheDataPath
        {
            get
            {
                // Null when no cache path is configured; otherwise the file name is built from the
                // template with the repository Id.
                string ret = !string.IsNullOrEmpty(Configuration.FileSystemCacheConfiguration.FileSystemCacheDataPath)
                    ? Path.Combine(
                        Configuration.FileSystemCacheConfiguration.FileSystemCacheDataPath,
                        string.Format(CultureInfo.InvariantCulture, RepositoryCacheFileNameTemplate, Configuration.Id.ToString()))
                    : null;

                return ret;
            }
        }

        /// <summary>
        /// Gets the data cleaner instance for the repository
        /// </summary>
        public IRepositoryCleaner Cleaner => _cleaner;

        /// <summary>
        /// Returns a read-only collection of repository files
        /// </summary>
        public IEnumerable<IRepositoryFile> Files => _files.AsReadOnly();

        /// <summary>
        /// Gets the total capacity of the repository
        /// </summary>
        public override ulong TotalCapacity
        {
            get
            {
                RefreshStatistics(false);
                ulong totalCapacity = 0;
                if (NativeStatistics != null)
                {
                    // Bytes summed over all file systems. Example: two file systems of 1000
                    // sectors of 4096 bytes give 8192000.
                    totalCapacity =
                        NativeStatistics.FileSystemStats.Select(
                            fileSystem => fileSystem.TotalSectors * fileSystem.SectorSize).Sum();                    
                }
                return totalCapacity;
            }
        }

        /// <summary>
        /// Gets the total amount of free space (in bytes) currently available on the repository.
        /// </summary>
        public override ulong TotalAvailable
        {
            get
            {
                RefreshStatistics(false);
                ulong totalFreeSpace = 0;
                if (NativeStatistics != null)
                {
                    // Free bytes are unallocated sectors times sector size. Example: 1000 sectors
                    // with 250 allocated at 4096 bytes gives 3072000.
                    totalFreeSpace = NativeStatistics.FileSystemStats
                        .Select(fileSystem => (fileSystem.TotalSectors - fileSystem.AllocatedSectors) * fileSystem.SectorSize)
                        .Sum();
                }
                return totalFreeSpace;
            }
        }

        /// <summary>
        /// Gets the percent free space.
        /// </summary>
        /// <value>
        /// The percent free space.
        /// </value>
        public override double PercentFreeSpace
        {
            get 
            {
                // The fraction is rounded to three decimals before scaling, so 0.12345 becomes
                // 12.3. A zero capacity gives NaN from double division rather than an exception,
                // and each property read refreshes statistics on its own.
                return Math.Round((((double)TotalAvailable) / ((double)TotalCapacity)), 3) * 100;
            }
        }

        /// <summary>
        /// Gets the percent used space.
        /// </summary>
        /// <value>
        /// The percent used space.
        /// </value>
        public override double PercentUsedSpace
        {
            get
            {
                // Same rounding as PercentFreeSpace. Example: capacity 1000 and 250 available
                // gives 75.
                return Math.Round((((double)TotalCapacity - (double)TotalAvailable)/(double)TotalCapacity),3)*100;
            }
        }

        /// <summary>
        /// Get the repository specification
        /// </summary>
        public RepositorySpecification Specification
        {
            get { return Configuration.Specification; }
        }

        /// <summary>
        /// Gets the repository statistics
        /// </summary>
        public override RepositoryStats Statistics
        {
            get
            {
                RefreshStatistics(false);
                if (NativeStatistics != null)
                {
                    // Stores CompressionRatio into NativeStatistics before the snapshot is built
                    // from it.
                    CalculateCompressionRatio();
                    return new RepositoryStats(NativeStatistics);
                }

                return new RepositoryStats();
            } 
        }

        /// <summary>
        /// Gets the repository file system
        /// </summary>
        public IRepositoryFileSystem FileSystem
        {
            get
            {
                // Waits while mounting and throws RepositoryUnavailableException in any state but
                // Mounted.
                WaitForTask(RepositoryStatus.Mounting, RepositoryStatus.Mounted);
                return _repositoryFileSystem;
            }
        }

        /// <summary>
        /// Internal-only access to the file system. Deals the case when repository is being unmounted.
        /// </summary>
        public IRepositoryFileSystem FileSystemInternal => _repositoryFileSystem;

        /// <summary>
        /// Gets the key service.
        /// </summary>
        /// <value>
        /// The key service.
        /// </value>
        public IEncryptionKeyService KeyService => _keyService;

        /// <summary>
        /// Gets the volume buffer service instance.
        /// </summary>
        /// <value>
        /// The buffer service.
        /// </value>
        public IBufferService BufferService => _bufferService;

        /// <summary>
        /// Gets the dedupe volume manager instance
        /// </summary>
        public IDedupeVolumeManager VolumeManager => _dedupeVolumeManager;
        

        /// <summary>
        /// Gets the dedupe volume instance
        /// </summary>
        public IDedupeVolume Volume => _dedupeVolume;

        public IRepositoryIndexService IndexService => new RepositoryIndexService(_dedupeVolume);

        /// <summary>
        /// Gets the FileVersionIndexManager instance
        /// </summary>
        public IFileVersionIndexManager FileVersionIndexManager => _fileVersionIndexManager;

        /// <summary>
        /// Gets the DeletionQueue instance
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design", 
            "CA1065:DoNotRaiseExceptionsInUnexpectedLocations",
            Justification = "Additional check")]
        public IRpfsFilesDeletionQueue DeletionQueue
        {
            get
            { 
                // Unmounting is allowed because the unmount still uses the queue; the field is
                // null once DestroyDeletionQueue has run.
                if (Status != RepositoryStatus.Mounted && Status != RepositoryStatus.Unmounting)
                {
                    throw new RepositoryUnavailableException(RepositoriesLocalization.RepositoryDoesNotMounted);
                }
                return _deletionQueue; 
            }
        }

        /// <summary>
        /// Gets the file version data factory.
        /// </summary>
        /// <value>
        /// The file version data factory.
        /// </value>
        public IFileVersionDataFactory FileVersionDataFactory => _fileVersionDataFactory;

        /// <summary>
        /// Gets the StagingArea instance.
        /// </summary>
        public IStagingArea StagingArea
        {
            get
            {
                // If the repository is currently mounting, wait for it to complete and check its status.
                WaitForTask(RepositoryStatus.Mounting, RepositoryStatus.Mounted);

                // Return requested object.
                return _stagingArea;
            }
        }

        /// <summary>
        /// Gets the repository file system object factory.
        /// </summary>
        /// <value>
        /// The repository file system object factory.
        /// </value>
        public IRepositoryFileSystemObjectFactory RepositoryFileSystemObjectFactory => _repositoryFileSystemObjectFactory;

        /// <summary>
        /// Gets a value indicating whether [enable dedupe]/ When off repository will allow duplicate data.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [enable duplicate]; otherwise, <c>false</c>.
        /// </value>
        public override bool EnableDedupe
        {
            get { return Specification.EnableDedupe; } 
        }

        /// <summary>
        /// Gets a value indicating whether [enable compression] /if on the repository will store less data due to de-dupe compression.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [enable compression]; otherwise, <c>false</c>.
        /// </value>
        public override bool EnableCompression
        {
            get { return Specification.EnableCompression; }
        }

        /// <summary>
        /// Gets a value indicating whether the repository supports encryption.
        /// </summary>
        /// <value>
        /// <c>true</c> if supports encryption; otherwise, <c>false</c>.
        /// </value>
        public override bool SupportsEncryption => true;

        /// <summary>
        /// Gets the statistics refresh seconds.
        /// </summary>
        /// <value>
        /// The statistics refresh seconds.
        /// </value>
        protected override int StatisticsRefreshSeconds => StatisticsRefreshSecondsValue;

        /// <summary>
        /// Opens the repository that already exists
        /// </summary>
        /// <param name="repositoryId">The repository identifier.</param>
        /// <param name="repositoryServiceValidationHelper">The repository data path and capacity validation helper</param>
        /// <param name="stagingAreaFactory">The StagingArea instance factory.</param>
        /// <param name="configurationService">The configuration service.</param>
        /// <param name="dedupeVolumeManager">The dedupe volume manager.</param>
        /// <param name="bufferService">The buffer service.</param>
        /// <param name="keyService">The key service.</param>
        /// <param name="whiteLabelingService">The white labeling service.</param>
        /// <param name="deletionQueueFactory">The factory for creating deletion queue instance.</param>
        /// <param name="recoveryPointsProvider">A recovery points provider.</param>
        /// <param name="repositoryFileSystemObjectFactory">The repository file system object factory.</param>
        /// <param name="fileVersionIndexManagerFactory">The file version index manager.</param>
        /// <param name="cleanerFactory">The factory to instantiate a repository cleaner.</param>
        /// <param name="eventGenerator">The event generator instance.</param>
        /// <param name="repositoryOptimizationManager">The repository optimization manager.</param>
        /// <returns>
        /// The opened repository
        /// </returns>
        public static DvmRepository Open(
            IConfigurationService configurationService,
            IDedupeVolumeManager dedupeVolumeManager,
            IBufferService bufferService,
            IEncryptionKeyService keyService,
            Guid repositoryId,
            IStagingAreaFactory stagingAreaFactory,
            IRepositoryServiceValidationHelper repositoryServiceValidationHelper,
            IWhiteLabelingService whiteLabelingService,
            IRpfsFilesDeletionQueueFactory deletionQueueFactory,
            IRecoveryPointsProvider recoveryPointsProvider,
            IRepositoryFileSystemObjectFactory repositoryFileSystemObjectFactory,
            IFileVersionIndexManagerFactory fileVersionIndexManagerFactory,
            IRepositoryCleanerFactory cleanerFactory,
            IEventGenerator eventGenerator,
            IRepositoryOptimizationManager repositoryOptimizationManager)
        {
            // Reads the stored configuration. Create relies on this to return an instance built
            // from what it has just written.
            var config = configurationService.ReadSingleSetting<RepositoryConfiguration>(repositoryId.ToString());

            // A refresh time that was never set becomes one day after DateTime.MinValue and is
            // persisted, so this rewrite happens only once. The time is still far in the past for
            // the age check in GetRepositoryCacheParameters.
            if (config.FileSystemCacheConfiguration.LastTimeRefresh == DateTime.MinValue)
            {
                config.FileSystemCacheConfiguration.LastTimeRefresh = config.FileSystemCacheConfiguration.LastTimeRefresh.AddDays(1);
                configurationService.WriteSingleSetting(repositoryId.ToString(), config);
            }

            return new DvmRepository(
                configurationService,
                dedupeVolumeManager,
                bufferService,
                keyService,
                stagingAreaFactory,
                config,
                whiteLabelingService,
                deletionQueueFactory,
                repositoryServiceValidationHelper,
                recoveryPointsProvider,
                repositoryFileSystemObjectFactory,
                fileVersionIndexManagerFactory,
                cleanerFactory,
                eventGenerator,
                repositoryOptimizationManager);
        }

        /// <summary>
        /// Creates the specified new repository.
        /// </summary>
        /// <param name="repositoryId">The repository identifier.</param>
        /// <param name="configurationService">The configuration service.</param>
        /// <param name="dedupeVolumeManager">The dedupe volume manager.</param>
        /// <param name="bufferService">The buffer service.</param>
        /// <param name="keyService">The key service.</param>
        /// <param name="stagingAreaFactory">The StagingArea instance factory.</param>
        /// <param name="deviceId">The device identifier for the repository.</param>
        /// <param name="spec">The repository specification.</param>
        /// <param name="fileSpecifications">The file specifications.</param>
        /// <param name="repositoryServiceValidationHelper">The repository data path and capacity validation helper</param>
        /// <param name="whiteLabelingService">The white labeling service.</param>
        /// <param name="deletionQueueFactory">The deletion queue factory.</param>
        /// <param name="recoveryPointsProvider">The recovery points provider.</param>
        /// <param name="repositoryFileSystemObjectFactory">The repository file system object factory.</param>
        /// <param name="fileVersionIndexManagerFactory">The file version index manager.</param>
        /// <param name="cleanerFactory">The factory to instantiate a repository cleaner.</param>
        /// <param name="eventGenerator">The event generator instance.</param>
        /// <param name="repositoryOptimizationManager">The repository optimization manager.</param>
        /// <returns>
        /// The newly created repository
        /// </returns>
        public static DvmRepository Create(
            Guid repositoryId,
            IConfigurationService configurationService,
            IDedupeVolumeManager dedupeVolumeManager,
            IBufferService bufferService,
            IEncryptionKeyService keyService,
            IStagingAreaFactory stagingAreaFactory,
            byte deviceId,
            RepositorySpecification spec,
            ICollection<RepositoryFileSpecification> fileSpecifications,
            IRepositoryServiceValidationHelper repositoryServiceValidationHelper,
            IWhiteLabelingService whiteLabelingService,
            IRpfsFilesDeletionQueueFactory deletionQueueFactory,
            IRecoveryPointsProvider recoveryPointsProvider,
            IRepositoryFileSystemObjectFactory repositoryFileSystemObjectFactory,
            IFileVersionIndexManagerFactory fileVersionIndexManagerFactory,
            IRepositoryCleanerFactory cleanerFactory,
            IEventGenerator eventGenerator,
            IRepositoryOptimizationManager repositoryOptimizationManager)
        {
            // Validated before any file system is created on disk.
            if (string.IsNullOrWhiteSpace(spec.Name))
            {
                throw new ArgumentException(RepositoriesLocalization.RepositoryNameIsRequiredField);
            }

            var config = new RepositoryConfiguration
            {
                VolumeId = deviceId,
                Specification = spec,
                Id = repositoryId,
                RepositoryCheckState = RepositoryCheckState.NotChecked
            };

            _logger.Debug("Creating repository ID {2}, Device ID 0x{0:x}, '{1}'", deviceId, spec.Name, config.Id);

            // File systems are numbered 1, 2, 3 and so on, in the order of fileSpecifications. The
            // byte is widened to the ushort device id that CreateFile takes.
            byte fileSystemId = 1;
            foreach (var fileSpec in fileSpecifications)
            {
                config.FileConfigurations.Add(
                    CreateFile(fileSystemId++, config.Id, dedupeVolumeManager, fileSpec, repositoryServiceValidationHelper));
            }

            // Needs FileConfigurations filled, because OpenVolume builds the volume descriptor
            // from them. It also sets RootRpfsFileId, so it must run before the configuration is
            // written.
            InitializeNewRepository(dedupeVolumeManager, config);

            // Persisted before Open, which reads the configuration back by Id.
            configurationService.WriteSingleSetting(config.Id.ToString(), config);

            return Open(
                configurationService,
                dedupeVolumeManager,
                bufferService,
                keyService,
                config.Id,
                stagingAreaFactory,
                repositoryServiceValidationHelper,
                whiteLabelingService,
                deletionQueueFactory,
                recoveryPointsProvider,
                repositoryFileSystemObjectFactory,
                fileVersionIndexManagerFactory,
                cleanerFactory,
                eventGenerator,
                repositoryOptimizationManager);
        }

        /// <summary>
        /// Gets the deferred delete statistics.
        /// </summary>
        public DeferredDeleteStatistics GetDeferredDeleteStatistics()
        {
            // Materialised once into an array, so the count and the size come from the same set.
            var filesInQueue = _cleaner.
                GetCurrentQueueSnapshot().
                ToArray();

            // RpfsFileInQueue reads _deletionQueue directly, bypassing the mount-state check in
            // DeletionQueue.
            var statistics = new DeferredDeleteStatistics
            {
                FileVersionInQueue = filesInQueue.Length,
                FileVersionSizeInQueue = filesInQueue.Sum(x => (long)x.VersionSize),
                RpfsFileInQueue = _deletionQueue.Count
            };

            return statistics;
        }

        /// <summary>
        /// Appends new volumes to the repository
        /// </summary>
        /// <param name="fileSpecifications">The file specifications to add to the repository</param>
        public void AppendFiles(ICollection<RepositoryFileSpecification> fileSpecifications)
        {
            // Requires a mounted repository, since new file systems are added to the live volume.
            // It waits if mounting and throws otherwise.
            WaitForTask(RepositoryStatus.Mounting, RepositoryStatus.Mounted);

            foreach (var fileSpecification in fileSpecifications)
            {
                // Chosen per file inside the loop, so each AddFileSystem below claims its id
                // before the next one is picked.
                ushort id = _dedupeVolume.Descriptor.GetFirstAvailableFileSystemDeviceId();
                RepositoryFileConfiguration file = CreateFile(id, Id, _dedupeVolumeManager, fileSpecification, _repositoryServiceValidationHelper);
                // Added to the in-memory configuration before the volume accepts it. It is
                // persisted only by UpdateConfiguration after the loop.
                Configuration.FileConfigurations.Add(file);

                _dedupeVolume.AddFileSystem(GetFileSystemDescriptor(id, fileSpecification, Id));

                IDedupeFileSystem dvmFileSystem = null;
                // If several file systems share the id, the last one found is used.
                foreach (var fs in _dedupeVolume.FileSystems)
                {
                    if (fs.FileSystemDeviceId == id)
                        dvmFileSystem = fs;
                }

                if (dvmFileSystem == null)
                {
                    throw new InvalidOperationException(RepositoriesLocalization.FileSystemWasNotMountedByDVM);
                }
            
                if (!dvmFileSystem.IsMounted)
                {
                    dvmFileSystem.Mount();
                }

                _files.Add(new RepositoryFile(this, file, dvmFileSystem));
            }

            // Written once, after every new file has been mounted.
            UpdateConfiguration();

            // Forced so TotalCapacity and TotalAvailable include the new files without waiting for
            // the refresh interval.
            ForceStatisticsRefresh();
        }

        /// <summary>
        /// Returns repository cache path and file name actually stored in the database.
        /// </summary>
        /// <returns></returns>
        public string ReadActualRepositoryCacheDataPath()
        {
            // Reads the stored configuration, so the result can differ from
            // RepositoryCacheDataPath while in-memory changes are unsaved.
            var config = _configurationService.ReadSingleSetting<RepositoryConfiguration>(Id.ToString());

            var ret = !string.IsNullOrEmpty(config.FileSystemCacheConfiguration.FileSystemCacheDataPath)
                    ? Path.Combine(
                        config.FileSystemCacheConfiguration.FileSystemCacheDataPath,
                        string.Format(CultureInfo.InvariantCulture, RepositoryCacheFileNameTemplate, config.Id.ToString()))
                    : null;

            return ret;
        }

        /// <summary>
        /// Waits for mount change
        /// </summary>
        /// <param name="span">The span.</param>
        /// <returns>
        /// <c>true</c> completed, <c>false</c> repository is unavailable.
        /// </returns>
        public bool WaitForMountChange(TimeSpan span)
        {
            // False means the timeout elapsed. A faulted mount or unmount task is rethrown as
            // AggregateException, and with no task ever started this returns true at once.
            if (_currentTask != null)
            {
                return _currentTask.Wait(span);
            }

            return true;
        }
        
        /// <summary>
        /// Unmounts the repository if it is currently mounted
        /// </summary>
        public override void Unmount()
        {
            lock (_repositoryActionLock)
            {
                // A repository already closed or being unmounted returns here without waiting for
                // the running unmount.
                if (Status == RepositoryStatus.Closed || Status == RepositoryStatus.Unmounting)
                {
                    return;
                }

                // If it's mounting, wait until the action is complete.
                if (Status == RepositoryStatus.Mounting)
                {
                    // Throws if the mount ends in any state other than Mounted.
                    WaitForTask(RepositoryStatus.Mounting, RepositoryStatus.Mounted);
                }

                if (Status != RepositoryStatus.Mounted)
                {
                    throw new RepositoryUnavailableException(Name, Status);
                }

                // Set under the lock before the task starts, so concurrent Mount and Unmount calls
                // see the transition.
                Status = RepositoryStatus.Unmounting;
                StartUnmountRepository();
            }

            // Waits outside the lock. A failed unmount is rethrown here as AggregateException.
            WaitForMountChange();
        }

        /// <summary>
        /// Forces the unmount network repository.
        /// </summary>
        public void ForceUnmountNetworkRepository()
        {
            // Bypasses the lock and the status checks; UnmountRepository sets Unmounting and
            // Closed itself. This waits on the continuation, not on the unmount task.
            StartUnmountRepository().Wait();
        }

        /// <summary>
        /// Verifies the repository locations and mounts the repository.
        /// </summary>
        /// <param name="jobRequest">The mount request.</param>
        /// <param name="progress">Allows the Mount operation to report progress as it is carried out.</param>
        public override void Mount(MountRepositoryRequest jobRequest, ProgressCallback progress)
        {
            // Location verification runs before anything else. The casts below require a
            // MountRepositoryJobRequest and throw InvalidCastException for any other
            // MountRepositoryRequest.
            _verifyRepositoryLocationsHelper.VerifyLocation(true);
            PreRepositoryMount((MountRepositoryJobRequest)jobRequest);
            // Pre-mount work must come first so PrepareRepositoryFileSystemForMount runs before
            // the file system is opened.
            MountOnly(progress);
            PostRepositoryMount((MountRepositoryJobRequest)jobRequest);
        }

        /// <summary>
        /// All operations that occur before a repository mount, including vault lock, clearing staging area, checking integrity ...
        /// </summary>
        /// <param name="jobRequest"></param>
        private void PreRepositoryMount(MountRepositoryJobRequest jobRequest)
        {
            if (jobRequest.RefreshRecoveryPointsCache)
            {
                _repositoryFileSystemObjectFactory.PrepareRepositoryFileSystemForMount(this);
                // Copying the level here ends the "just enabled" case in
                // GetRepositoryCacheParameters once a refreshing mount has run.
                Configuration.FileSystemCacheConfiguration.PreviousCacheLevel = Configuration.FileSystemCacheConfiguration.CacheLevel;
                UpdateConfiguration();
            }

            
        }

        /// <summary>
        /// All operations that occur after a  repository mount, such as clearing caches, removing all staged recovery point image files, setting cache time
        /// </summary>
        /// <param name="jobRequest"></param>
        private void PostRepositoryMount(MountRepositoryJobRequest jobRequest)
        {
            // StagingArea waits for a mount still in progress and throws
            // RepositoryUnavailableException unless the repository ends up Mounted.
            ClearRepositoryStagingArea();

            // The refresh time is stamped only after a refreshing mount with the dedup cache on.
            // This restarts the RefreshCachePeriod count.
            if (jobRequest.RefreshRecoveryPointsCache && GetRepositoryCacheParameters().FileSystemCacheEnabled)
            {
                Configuration.FileSystemCacheConfiguration.LastTimeRefresh = DateTime.UtcNow;
                UpdateConfiguration();
            }
        }
        
        /// <summary>
        /// Removes all leftover file versions from the repository staging area
        /// </summary>
        private void ClearRepositoryStagingArea()
        {
            // The getter already throws when the repository is not mounted, so this check only
            // covers a mounted repository without a staging area.
            if (StagingArea == null)
            {
                return;
            }

            _logger.Debug("Removing all leftover file versions from staging area of repository '{0}'", Name);
            StagingArea.Clear();
        }

        /// <summary>
        /// Mounts the repository without checking certain pre-conditions
        /// </summary>
        /// <param name="progress">Allows the Mount operation to report progress as it is carried out.</param>
        private void MountOnly(ProgressCallback progress)
        {
            lock (_repositoryActionLock)
            {
                // first, check if we are done or already mounting
                if ((Status == RepositoryStatus.Mounted) || (Status == RepositoryStatus.Mounting))
                {
                    // This return skips WaitForMountChange. In Mount, the StagingArea access in
                    // PostRepositoryMount then waits for the mount already running.
                    return;
                }

                // Second, if we are currently unmounting, wait on existing task.
                if (Status == RepositoryStatus.Unmounting)
                {
                    // Throws if the unmount ends in any state other than Closed.
                    WaitForTask(RepositoryStatus.Unmounting, RepositoryStatus.Closed);
                }

                // third, if we are in the error state and local repository, set our status back to closed. re: must be network share since error state can be assumed.
                if (Status == RepositoryStatus.Error)
                {
                    if (IsNetworkRepository)
                    {
                        // check to see if both network shares are accesible
                        bool networkSharesAvailable = FileSpecificationsAreAvailable();

                        // If a share is still unreachable, Status stays Error and the check below
                        // throws.
                        if (networkSharesAvailable)
                        {
                            Status = RepositoryStatus.Closed;
                        }
                    }
                    else
                    {
                        Status = RepositoryStatus.Closed;
                    }
                }

                // fourth, check closed if not throw due to inability to mount at this point.
                if (Status != RepositoryStatus.Closed)
                {
                    throw new RepositoryUnavailableException(Name, Status);
                }

                // set the status to mounting
                Status = RepositoryStatus.Mounting;
                // Status is already Mounting before the task starts, so concurrent callers take
                // the early return above instead of starting a second mount.
                StartMountRepository(progress);
            }

            WaitForMountChange();
        }

        /// <summary>
        /// Renames the repository.
        /// </summary>
        /// <param name="newName">The new name.</param>
        public void Rename(string newName)
        {
            // Rolled back in memory if persisting fails, so the in-memory name matches the stored
            // one. Unlike Create, the name is not validated here.
            var origName = Configuration.Specification.Name;
            Configuration.Specification.Name = newName;
            try
            {
                UpdateConfiguration();                
            }
            catch
            {
                Configuration.Specification.Name = origName;
                throw;
            }
        }

        /// <summary>
        /// Reformats the repository.
        /// </summary>
        public void Reformat()
        {
            // Requires Mounted.
            WaitForTask(RepositoryStatus.Mounting, RepositoryStatus.Mounted);

            _dedupeVolume.Reformat();
            // The new root id is persisted before the file system is reopened on it.
            Configuration.RootRpfsFileId = RepositoryFileSystem.InitializeFileSystem(_dedupeVolume);

            UpdateConfiguration();

            // Reformat reloads the repository, which resets the dedup cache.
            _repositoryFileSystem = RepositoryFileSystem.OpenFileSystem(this, Configuration.RootRpfsFileId, _repositoryFileSystemObjectFactory);
            // Raised only after the new file system is in place.
            OnRepositoryContentsReset(new EventArgs());
        }

        /// <summary>
        /// Start recalculating the deduplication cache
        /// </summary>
        /// <param name="progressCallback">A progress callback to notify on each percent of completion.</param>
        /// <param name="state">An optional state bag to send to notify progress.</param>
        /// <returns>
        /// Task that can be used to check the recalculation completion status
        /// </returns>
        public Task StartRecalculateDeduplicationCache(Action<object, double> progressCallback, object state)
        {
            WaitForTask(RepositoryStatus.Mounting, RepositoryStatus.Mounted);
            return _dedupeVolume.StartRecalculateDeduplicationCache(progressCallback, state);
        }

        /// <summary>
        /// Starts a file system check
        /// </summary>
        /// <param name="fileId">The file identifier</param>
        /// <param name="token">A cancellation token</param>
        /// <param name="progressCallback">A progress callback to notify on each percent of completion.</param>
        /// <param name="state">An optional state bag to send to notify progress.</param>
        /// <returns>
        /// An awaitable task
        /// </returns>
        /// <exception cref="ArgumentException">CouldNotFindRepositoryFile</exception>
        /// <exception cref="InvalidOperationException">InvalidRepositoryDirectoryPath</exception>
        /// <exception cref="FileNotFoundException">FileSystemDoesNotExist</exception>
        /// <exception cref="RepositoryConfigurationException">FileSystemDeviceIdMismatch</exception>
        public Task StartFileCheck(Guid fileId, CancellationToken token, Action<object, double> progressCallback, object state)
        {
            // Works from configuration only, so the repository does not have to be mounted. The
            // checks run in order: known file, both paths set, file system exists, device id
            // matches.
            var file = Configuration.FileConfigurations.FirstOrDefault(x => x.Id == fileId);
            if (file == null)
            {
                throw new ArgumentException(RepositoriesLocalization.CouldNotFindRepositoryFile, "fileId");
            }

            if (string.IsNullOrEmpty(file.Specification.DataPath) || string.IsNullOrEmpty(file.Specification.MetadataPath))
            {
                throw new InvalidOperationException(string.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.InvalidRepositoryDirectoryPath));
            }

            if (!_dedupeVolumeManager.FileSystemExists(GetFileSystemDescriptor(file, Id)))
            {
                throw new FileNotFoundException(string.Format(
                    RepositoriesLocalization.Culture, RepositoriesLocalization.FileSystemDoesNotExist, file.Specification.DataPath, file.Specification.MetadataPath));
            }

            if (_dedupeVolumeManager.CheckFileSystemValid(GetFileSystemDescriptor(file, Id)).HasFlag(FileSystemCheckResults.InvalidDeviceId))
            {
                throw new RepositoryConfigurationException(string.Format(
                    RepositoriesLocalization.Culture, RepositoriesLocalization.FileSystemDeviceIdMismatch, file.Specification.MetadataPath), Configuration.Specification.Name);
            }

            return _dedupeVolumeManager.StartFileSystemCheck(GetFileSystemDescriptor(file, Id),
                file.Specification.AverageBytesPerRecord,
                file.Specification.BytesPerSector,
                fileId.ToString(),
                token,
                progressCallback,
                state);
        }

        /// <summary>
        /// Updates the write cache policy on the repository
        /// </summary>
        /// <param name="cachingPolicies">A collection of <see cref="RepositoryUpdateWriteCachingPolicy"/></param>
        public void UpdateWriteCachePolicy(RepositoryUpdateWriteCachingPolicies cachingPolicies)
        {
            // A null argument throws ArgumentException, not ArgumentNullException.
            if (cachingPolicies == null)
            {
                throw new ArgumentException(
                    string.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.CachingPolicyIsNotAllowed, $"{nameof(UpdateWriteCachePolicy)}:null "),
                    nameof(cachingPolicies));
            }
            
            // An empty list returns before unmounting, so the repository stays mounted.
            if (cachingPolicies.WriteCachingPolicies.Count == 0)
            {
                return;
            }

            // Write-caching policies are copied into the file system descriptors built at mount
            // time, so the repository is unmounted first. It is left Closed; this method does not
            // mount it again.
            Unmount();

            // Unmount returns early while another unmount is running, which leaves Unmounting here
            // and ends in this exception.
            if (Status != RepositoryStatus.Closed)
            {
                throw new RepositoryUnavailableException(RepositoriesLocalization.CannotUnmountRepository, Status);
            }

            foreach (var cachingPolicy in cachingPolicies.WriteCachingPolicies)
            {
                if (cachingPolicy.FileId == null)
                {
                    throw new ArgumentException(
                        string.Format(
                            RepositoriesLocalization.Culture,
                            RepositoriesLocalization.CachingPolicyFileIdIsNull,
                            $"{nameof(cachingPolicy)}.{nameof(cachingPolicy.FileId)}"),
                        nameof(cachingPolicies));
                }

                var policy = cachingPolicy;
                // A FileId that matches no file changes nothing. A malformed FileId makes new Guid
                // throw FormatException after earlier policies were applied in memory but before
                // anything is persisted.
                var files = Configuration.FileConfigurations.Where(f => f.Id == new Guid(policy.FileId));
                foreach (var file in files)
                {
                    file.Specification.WriteCachingPolicy = policy.WriteCachingPolicy;
                }
            }

            UpdateConfiguration();
            // Raised only after the change is persisted.
            OnRepositoryWriteCachingPolicyChanged(new EventArgs());
        }

        /// <summary>
        /// Is used to ensure that the repository is accessible.
        /// </summary>
        /// <remarks>Wraps remote exceptions depending on the repository type.</remarks>
        public override void VerifyRepositoryLocations()
        {
            _verifyRepositoryLocationsHelper.VerifyLocation(false);
        }

        /// <summary>
        /// Gets a collection of <see cref="IRepositoryFile"/> that need to be checked for file system corruption.
        /// </summary>
        /// <param name="performFullCheck"><c>true</c> to perform a FULL check, else <c>false</c></param>
        /// <remarks>
        /// If <see cref="performFullCheck"/> is <c>true</c>, a FULL file system check will need to be performed on the repository.
        /// If <see cref="performFullCheck"/> is <c>false</c>, a quick file system check will need to be performed on the repository to ensure that it
        /// was properly dismounted by the service in the last session. This quick check will ensure that each file system in the repository has been properly unmounted.
        /// If a file system in the repository has not been properly dismounted, 
        /// <see cref="IRepositoryFile"/> to perform a file system check on will be returned.
        /// </remarks>
        public override IEnumerable<Guid> GetStoragesToCheck(bool performFullCheck)
        {
            // A full check returns every file without touching disk.
            if (performFullCheck)
            {
                // if a full check repository files must be checked, return them
                return Configuration.FileConfigurations.Select(x => x.Id);
            }

            // if a quick check is needed, we need to check each file to determine if it was unmounted cleanly

            bool repositoryQuickCheckRequired = false;
            // Stops at the first file with a missing path or missing file system. A missing file
            // system also sets Status to Error.
            foreach (var file in Configuration.FileConfigurations)
            {
                if (string.IsNullOrEmpty(file.Specification.DataPath) || string.IsNullOrEmpty(file.Specification.MetadataPath))
                {
                    throw new InvalidOperationException(string.Format(
                        RepositoriesLocalization.Culture, RepositoriesLocalization.InvalidRepositoryDirectoryPath));
                }

                if (!_dedupeVolumeManager.FileSystemExists(GetFileSystemDescriptor(file, Id)))
                {
                    Status = RepositoryStatus.Error;
                    throw new FileNotFoundException(string.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.FileSystemDoesNotExist,
                        file.Specification.DataPath, file.Specification.MetadataPath));
                }

                // check to see if the repository was unmounted cleanly last time
                if (!_dedupeVolumeManager.IsFileSystemUnmountedCleanly(GetFileSystemDescriptor(file, Id)))
                {
                    // not unmounted cleanly, repository quick check is required. have to continue checking rest of files though since we only want to check whats needed
                    _logger.Warn("File system '{0}' of repository '{1}' was not unmounted cleanly and must be checked before the repository is mounted", file.Id, Configuration.Specification.Name);
                    // Checking continues, but if any file is unclean the result lists every file,
                    // not only the unclean ones.
                    repositoryQuickCheckRequired = true;
                }
            }

            // check if at any point a quick check was determined to be needed
            return repositoryQuickCheckRequired ? Configuration.FileConfigurations.Select(x => x.Id) : Enumerable.Empty<Guid>();
        }

        /// <summary>
        /// Gets the statistics for a specific file system by id.
        /// </summary>
        /// <param name="id">The id of the file system you want statistics for.</param>
        /// <returns>
        /// An instance of a <see cref="IFileSystemStatistics"/> if found, else null.
        /// </returns>
        public IFileSystemStatistics GetStatisticsForFileSystem(ushort id)
        {
            RefreshStatistics(false);
            if (NativeStatistics != null)
            {
                return NativeStatistics.FileSystemStats.FirstOrDefault(stats => stats.FileSystemDeviceId == id);
            }
            return null;
        }

        /// <summary>
        /// Reports a corrupt file system object.
        /// </summary>
        /// <param name="fileSystemObject"></param>
        /// <param name="cause"></param>
        public void ReportFileSystemObjectError(
            FileSystemObject fileSystemObject,
            Exception cause)
        {
            if (fileSystemObject == null)
            {
                throw new ArgumentNullException("fileSystemObject");
            }

            var errorMessage = string.Format(
                CultureInfo.InvariantCulture,
                "File system object {0} is corrupt and non-readable",
                fileSystemObject.CanonicalPath());
            _logger.ErrorException(cause, errorMessage);

            // Not acted on here; MountRepository raises the integrity event from this flag and
            // clears it.
            _integrityErrorDetected = true;
        }

        public IRepositoryOptimizer EmitRepositoryOptimizer(bool forciblyRebuildPlan)
        {
            if (forciblyRebuildPlan)
            {
                // With the old plan deleted, the check below builds a new one if the manager then
                // reports no plan.
                _repositoryOptimizationManager.DeleteExistingOptimizationPlan();
            }

            if (!_repositoryOptimizationManager.HasOptimizationPlan)
            {
                _logger.Debug("Repository optimization manager does not have a plan. Need to build it");
                _repositoryOptimizationManager.BuildOptimizationPlan();
                _logger.Debug("Repository optimization plan has been successfully built");
            }

            var optimizer = _repositoryOptimizationManager.EmitOptimizer();
            return optimizer;
        }

        /// <summary>
        /// Verifies recovery points file system.
        /// </summary>
        /// <exception cref="System.Exception">A delegate callback throws an exception.</exception>
        public override void VerifyRecoveryPointsFileSystem()
        {
            _verifyRepositoryLocationsHelper.VerifyAvailability(true);
        }

        /// <summary>
        /// Creates the volume image writer.
        /// </summary>
        /// <param name="builderParameters">The builder parameters.</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">Repository mismatch</exception>
        public override IImplementationDependentVolumeSnapshotBuilder CreateVolumeSnapshotBuilder(VolumeImageBuilderParameters builderParameters)
        {
            // The builder writes into this repository's file system, so parameters aimed at
            // another repository are refused.
            if (this != builderParameters.Repository)
            {
                throw new InvalidOperationException("Repository mismatch");
            }

            builderParameters.Repository.VerifyRepositoryLocations();

            var agentDirectory = GetOrCreateAgentDirectory(builderParameters.AgentId, builderParameters.AgentDisplayName);

            // The volume file is named by Header.ReplayInfo.Id. SingleOrDefault throws if two
            // files share that name.
            var file = agentDirectory.Files.SingleOrDefault(x => x.Name == builderParameters.Header.ReplayInfo.Id.ToString());
            if (file == null)
            {
                _logger.Debug("Creating file for volume '{0}'", builderParameters.Header.Name);
                file = agentDirectory.CreateOrOpenFile(builderParameters.Header.ReplayInfo.Id.ToString());
            }

            var factoryParameters = new FileVersionParameters
                                    {
                                        EncryptionKeyId = builderParameters.EncryptionKeyId,
                                        EnableCompression = builderParameters.EnableCompression,
                                        EnableDedupe = builderParameters.EnableDedupe,
                                        TotalCapacity = builderParameters.TotalCapacity,
                                        VersionSize = builderParameters.ImageSize,
                                    };

            IFileVersionBuilder versionBuilder = null;
            // On any failure, including in the wrapper constructor, the version builder is
            // disposed. On success the returned wrapper owns it.
            try
            {
                versionBuilder = file.CreateBaseVersion(factoryParameters);
                return new DvmBasedVolumeSnapshotBuilder(versionBuilder);
            }
            catch
            {
                if (versionBuilder != null)
                {
                    versionBuilder.Dispose();
                }
                throw;
            }
        }

        public override IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateDirectToTargetVolumeSnapshotBuilder(
            VolumeImageBuilderParametersDirectToTarget builderParameters)
        {
            // Always throws for this repository type.
            throw new NotSupportedException("This functionality is for O3E-based repositories. Sorry.");
        }

        /// <summary>
        /// Creates the volume snapshot raw builder.
        /// </summary>
        /// <param name="builderParameters">The builder parameters.</param>
        /// <param name="createInStagingArea">if set to <c>true</c> [create in staging area].</param>
        /// <returns></returns>
        public override IImplementationDependentVolumeSnapshotRawBuilder CreateVolumeSnapshotRawBuilder(VolumeImageBuilderParameters builderParameters, bool createInStagingArea)
        {
            var agentDirectory = GetOrCreateAgentDirectory(builderParameters.AgentId, builderParameters.AgentDisplayName);
            var file = GetOrCreateVolumeFile(agentDirectory, builderParameters.Header);

            var factoryParameters = new FileVersionParameters
            {
                EncryptionKeyId = builderParameters.EncryptionKeyId,
                EnableCompression = builderParameters.EnableCompression,
                EnableDedupe = builderParameters.EnableDedupe,
                TotalCapacity = builderParameters.TotalCapacity,
                VersionSize = builderParameters.ImageSize
            };

            var agentAssociation = agentDirectory.ReadCustomMetadata<AgentAssociation>("agent");

            IFileVersionRawBuilder versionBuilder = null;
            try
            {
                // PreviousImageNumber 0 marks a base image and any other value an incremental one.
                // The staging path also receives the association read from the "agent" metadata.
                if (createInStagingArea)
                {
                    if (builderParameters.Header.ReplayInfo.PreviousImageNumber == 0)
                    {
                        versionBuilder = StagingArea.CreateBaseVolumeImage(builderParameters, agentAssociation, file, factoryParameters);
                    }
                    else
                    {
                        versionBuilder = StagingArea.CreateIncrementalVolumeImage(builderParameters, agentAssociation, file, factoryParameters);
                    }
                }
                else
                {
                    // The same base/incremental rule is passed as a flag.
                    versionBuilder = file.CreateRawVersion(factoryParameters, builderParameters.Header.ReplayInfo.PreviousImageNumber == 0);
                }

                var builder = new DvmBasedVolumeSnapshotRawBuilder(versionBuilder);
                return builder;
            }
            catch
            {
                if (versionBuilder != null)
                {
                    versionBuilder.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Gets the repository cache parameters.
        /// </summary>
        /// <returns></returns>
        public RepositoryCacheParameters GetRepositoryCacheParameters()
        {
            // Only the DeDupCache flag decides whether the cache is on.
            var cacheEnabled = Configuration.FileSystemCacheConfiguration.CacheLevel.HasFlag(FileSystemCacheLevels.DeDupCache);

            // True only when the cache is on and either the refresh period has elapsed or the
            // previous level lacked DeDupCache. Example: a 7-day period and a last refresh 8 days
            // ago gives true, and a cache just turned on gives true at once.
            var repositoryCacheParameters = new RepositoryCacheParameters
            {
                FileSystemCacheEnabled = cacheEnabled,
                RepositoryCacheTooOld =
                    ((DateTime.UtcNow - Configuration.FileSystemCacheConfiguration.LastTimeRefresh >
                      Configuration.FileSystemCacheConfiguration.RefreshCachePeriod) &&
                     cacheEnabled) ||
                    (cacheEnabled && !Configuration.FileSystemCacheConfiguration.PreviousCacheLevel.HasFlag(FileSystemCacheLevels.DeDupCache))
            };

            return repositoryCacheParameters;
        }

        /// <summary>
        /// Sets the repository cache configuration.
        /// </summary>
        /// <param name="repositoryCacheParameters">The repository cache parameters.</param>
        public void SetRepositoryCacheConfiguration(RepositoryCacheParameters repositoryCacheParameters)
        {
            // Only DeDupCache is carried over; any other flag in the current CacheLevel is
            // dropped.
            var fileSystemCacheLevel = FileSystemCacheLevels.None;
            var previousFileSystemCacheLevel = FileSystemCacheLevels.None;

            if (repositoryCacheParameters.FileSystemCacheEnabled)
            {
                fileSystemCacheLevel |= FileSystemCacheLevels.DeDupCache;
            }

            // Records the level before this call. Turning the cache on from off therefore makes
            // GetRepositoryCacheParameters report it too old until a refreshing mount copies the
            // level over.
            if (Configuration.FileSystemCacheConfiguration.CacheLevel.HasFlag(FileSystemCacheLevels.DeDupCache))
            {
                previousFileSystemCacheLevel = FileSystemCacheLevels.DeDupCache;
            }

            Configuration.FileSystemCacheConfiguration.CacheLevel = fileSystemCacheLevel;
            Configuration.FileSystemCacheConfiguration.PreviousCacheLevel = previousFileSystemCacheLevel;

            UpdateConfiguration();

            // Raised after the configuration is stored.
            EventGenerator.GenerateEvent<RepositoryCacheParametersSetEvent, EventDetailsInfo>(new EventDetailsInfo());
        }

        /// <summary>
        /// Gets the agent display name
        /// </summary>
        /// <param name="agentId">The agent identifier.</param>
        /// <returns></returns>
        public override String GetAgentDisplayName(Guid agentId)
        {
            // Returns null when not mounted or when no agent directory matches. It matches on the
            // stored association's AgentId, not on the directory name.
            if (Status == RepositoryStatus.Mounted)
            {
                foreach (var dir in FileSystem.GetRootDirectory().Subdirectories)
                {
                    var assocation = dir.ReadCustomMetadata<AgentAssociation>("agent");

                    if ((assocation != null) && (assocation.AgentId == agentId))
                    {
                        return assocation.AgentDisplayName;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the agent custom metadata.
        /// </summary>
        /// <typeparam name="T">The value type</typeparam>
        /// <param name="agentId">The agent identifier.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        /// <exception cref="AgentNotFoundException"></exception>
        public override T ReadAgentCustomMetadata<T>(Guid agentId, string name)
        {
            // Agent directories are named by the Guid's default string form. FileSystem throws
            // unless the repository is mounted.
            string agentIdString = agentId.ToString();
            var agentDirectory = FileSystem.GetRootDirectory().Subdirectories.SingleOrDefault(x => x.Name == agentIdString);
            if (agentDirectory == null)
            {
                throw new AgentNotFoundException(agentIdString);
            }
            return agentDirectory.ReadCustomMetadata<T>(name);
        }

        /// <summary>
        /// Writes the agent custom metadata.
        /// </summary>
        /// <typeparam name="T">Type of the data being written to metadata</typeparam>
        /// <param name="agentId">The agent identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="value">The value to store in metadata</param>
        /// <exception cref="AgentNotFoundException"></exception>
        public override void WriteAgentCustomMetadata<T>(Guid agentId, string name, T value)
        {
            string agentIdString = agentId.ToString();
            // Same lookup as ReadAgentCustomMetadata; an unknown agent throws rather than creating
            // the directory.
            var agentDirectory = FileSystem.GetRootDirectory().Subdirectories.SingleOrDefault(x => x.Name == agentIdString);
            if (agentDirectory == null)
            {
                throw new AgentNotFoundException(agentIdString);
            }
            agentDirectory.WriteCustomMetadata(name, value);
        }

        /// <summary>
        /// Gets the agent directory.
        /// </summary>
        /// <param name="agentId">The agent identifier.</param>
        /// <param name="agentDisplayName">Display name of the agent.</param>
        /// <returns></returns>
        public IDirectory GetOrCreateAgentDirectory(Guid agentId, string agentDisplayName)
        {
            string agentIdString = agentId.ToString();
            var agentDirectory = FileSystem.GetRootDirectory().Subdirectories.SingleOrDefault(x => x.Name == agentIdString);
            if (agentDirectory == null)
            {
                _logger.Debug("Creating directory for agent '{0}', ID {1}", agentDisplayName, agentId);
                agentDirectory = FileSystem.GetRootDirectory().CreateOrOpenDirectory(agentIdString);

                var assocation = new AgentAssociation
                {
                    AgentDisplayName = agentDisplayName,
                    AgentId = agentId
                };
                // The association is written only when the directory is created here, so an
                // existing directory keeps its display name. "agent" is the key that
                // GetAgentDisplayName and CreateVolumeSnapshotRawBuilder read.
                agentDirectory.WriteCustomMetadata("agent", assocation);
            }
            return agentDirectory;
        }

        protected override bool GetStatusFrozen()
        {
            return Configuration.IsFrozen;
        }

        protected override void SetStatusFrozen(bool value)
        {
            // Persisted at once.
            Configuration.IsFrozen = value;
            UpdateConfiguration();
        }

        protected override void PopulateRepositoryOptimizationInfo(RepositoryInfo repositoryInfo)
        {
            repositoryInfo.OptimizationState = _repositoryOptimizationManager.CurrentState;
        }

        protected override bool RefreshStatistics(bool forceRefresh)
        {
            try
            {
                // These two failures return false and keep the previous NativeStatistics, which
                // stays null if never loaded; callers test for null.
                return base.RefreshStatistics(forceRefresh);
            }
            catch (RepositoryUnavailableException)
            {
                // if error refreshing statistics then the repository is probably not mounted
                // so, just continue silently
                _logger.Warn("Repository is not mounted, will use old data");
            }
                catch (DedupeVolumeManagerException)
            {
                // if error refreshing statistics then probably a network
                // just continue silently
                _logger.Warn("Dedupe volume error, will use old data");
            }
            return false;
        }

        protected override IVolumeStatistics GetNativeStatistics()
        {
            _dedupeVolume.RefreshStatistics();
            return _dedupeVolume.GetStatistics();
        }

        protected override void RefreshRepositoryInfo()
        {
            // Only the three exception types caught in UpdateRepositoryStatus are absorbed.
            UpdateRepositoryStatus();
        }

        protected override void PopulateRepositorySummaryInfo(RepositorySummaryInfo repositorySummary)
        {
            base.PopulateRepositorySummaryInfo(repositorySummary);

            repositorySummary.IsNetworkRepository = IsNetworkRepository;
            repositorySummary.Specification = Specification;
            repositorySummary.RepositoryType = RepositoryType.RpfsRepository;
            repositorySummary.RepositoryCheckState = Configuration.RepositoryCheckState;
            repositorySummary.Files = new System.Collections.ObjectModel.Collection<RepositoryFileInfo>();

            // Iterates the configuration so every configured file appears. A file with no
            // RepositoryFile, as when not mounted, gets empty statistics.
            foreach (var fileConfig in Configuration.FileConfigurations)
            {
                var tempRepositoryFile = fileConfig;
                var repositoryFile = Files.FirstOrDefault(x => x.Id == tempRepositoryFile.Id);
                if (repositoryFile != null)
                    repositorySummary.Files.Add(repositoryFile.GetInfo());
                else
                {
                    var file = new RepositoryFileInfo
                    {
                        Id = tempRepositoryFile.Id,
                        Specification = tempRepositoryFile.Specification,
                        Stats = new RepositoryFileStats()
                    };
                    repositorySummary.Files.Add(file);
                }
            }
        }

        /// <summary>
        /// Disposes the specified disposing is required
        /// </summary>
        /// <param name="disposing">
        /// if set to <c>true</c> executes the dispose logic.
        /// </param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "last chance so its ok")]
        protected override void Dispose(bool disposing)
        {
            // Waits for any mount or unmount still running, so the teardown below does not run
            // alongside it.
            if (_currentTask != null)
            {
                _currentTask.WaitForCompletionStatus();
            }

            // Unsubscribed so the provider no longer calls RefreshStatistics on a disposed
            // instance.
            _recoveryPointsProvider.RecoveryPointDeleted -= RecoveryPointDeleted;

            // UnmountRepository throws when no volume is open, e.g. when the repository was never
            // mounted. Any failure is ignored so the disposals below still run.
            try
            {
                UnmountRepository();
            }
            catch
            {
                // fail silently if it happens. Try to unmount the repository since its the right thing to do
            }
            
            if (_repositoryFileSystem != null)
            {
                _repositoryFileSystem.Dispose();
                _repositoryFileSystem = null;
            }

            if (_dedupeVolume != null)
            {
                _dedupeVolume.Dispose();
                _dedupeVolume = null;
            }

            if (_deletionQueue != null)
            {
                _deletionQueue.Dispose();
                _deletionQueue = null;
            }
        }

        /// <summary>
        /// Creates the specified file version specification on disk
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="repositoryId">The repository identifier.</param>
        /// <param name="dedupeVolumeManager">The dedupe volume manager.</param>
        /// <param name="spec">The file specification</param>
        /// <param name="repositoryServiceValidationHelper">The mount path validation helper</param>
        /// <returns>
        /// The newly created file version
        /// </returns>
        private static RepositoryFileConfiguration CreateFile(
            ushort deviceId, Guid repositoryId,
            IDedupeVolumeManager dedupeVolumeManager,
            RepositoryFileSpecification spec, IRepositoryServiceValidationHelper repositoryServiceValidationHelper)
        {
            var fsDescriptor = GetFileSystemDescriptor(deviceId, spec, repositoryId);
            // Each file gets a new Guid, whose string form is also passed to CreateFileSystem.
            var fileVersionId = Guid.NewGuid();
            var fileConfiguration = new RepositoryFileConfiguration
            {
                FileSystemDeviceId = fsDescriptor.FileSystemDeviceId,
                Id = fileVersionId,
                Specification = spec
            };

            // Network shares are validated before anything is created on disk.
            if (spec.IsNetworkSpecification)
            {
                repositoryServiceValidationHelper.VerifyNetworkRepositoryFilesSpecification(new []{spec});
            }

            dedupeVolumeManager.CreateFileSystem(
                fsDescriptor, spec.AverageBytesPerRecord, spec.BytesPerSector, spec.Size, deviceId, repositoryId, fileVersionId.ToString(), true);
            return fileConfiguration;
        }

        /// <summary>
        /// Performs actions after the repository was unmounted
        /// </summary>
        private void WaitForMountChange()
        {
            // Blocks with no timeout. A faulted task is rethrown as AggregateException.
            if (_currentTask != null)
            {
                _currentTask.Wait();
            }
        }

        /// <summary>
        /// Called when repository contents were reset.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void OnRepositoryContentsReset(EventArgs e)
        {
            if (RepositoryContentsReset != null)
            {
                RepositoryContentsReset(this, e);
            }
        }

        /// <summary>
        /// Raises the <see cref="E:RepositoryWriteCachingPolicyChanged"/> event.
        /// </summary>
        /// <param name="eventArgs">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void OnRepositoryWriteCachingPolicyChanged(EventArgs eventArgs)
        {
            if (RepositoryWriteCachingPolicyChanged != null)
            {
                RepositoryWriteCachingPolicyChanged(this, eventArgs);
            }
        }

        /// <summary>
        /// Gets the volume descriptor.
        /// </summary>
        /// <param name="repositoryConfiguration">The repository configuration.</param>
        /// <param name="repositoryId">The repository identifier.</param>
        /// <returns></returns>
        private static VolumeDescriptor GetVolumeDescriptor(RepositoryConfiguration repositoryConfiguration, Guid repositoryId)
        {
            // Callers pass the configuration's own Id as repositoryId, so the volume and its file
            // systems carry the same repository id.
            var desc = new VolumeDescriptor
            {
                RepositoryId = repositoryConfiguration.Id,
                VolumeId = repositoryConfiguration.VolumeId,
                MaxConcurrentOperations = repositoryConfiguration.Specification.MaxConcurrentOperations,
                AllocationPolicy = repositoryConfiguration.Specification.AllocationPolicy,
            };

            foreach (var fs in repositoryConfiguration.FileConfigurations)
            {
                desc.FileSystems.Add(GetFileSystemDescriptor(fs, repositoryId));
            }

            return desc;
        }

        /// <summary>
        /// Gets the file system descriptor for DVM
        /// </summary>
        /// <param name="fs">The config to translate</param>
        /// <param name="repositoryId">The repository identifier.</param>
        /// <returns>A file system descriptor</returns>
        private static FileSystemDescriptor GetFileSystemDescriptor(RepositoryFileConfiguration fs, Guid repositoryId)
        {
            return GetFileSystemDescriptor(fs.FileSystemDeviceId, fs.Specification, repositoryId);
        }

        /// <summary>
        /// Gets the file system descriptor for DVM
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="fs">The specification to translate</param>
        /// <param name="repositoryId">The repository identifier.</param>
        /// <returns>A file system descriptor</returns>
        private static FileSystemDescriptor GetFileSystemDescriptor(ushort deviceId, RepositoryFileSpecification fs, Guid repositoryId)
        {
            // WriteCachingPolicy is copied here, which is why a policy change needs an unmount and
            // a new mount to take effect.
            var desc = new FileSystemDescriptor
                {
                    FileSystemDeviceId = deviceId,
                    DataPath = fs.DataPath,
                    MetadataPath = fs.MetadataPath,
                    WriteCachingPolicy = fs.WriteCachingPolicy,
                    RepositoryId = repositoryId
                };

            return desc;
        }

        /// <summary>
        /// Opens the file system volume.
        /// </summary>
        /// <param name="repositoryConfiguration">The repository configuration.</param>
        /// <param name="dedupeVolumeManager">The dedupe volume manager.</param>
        /// <param name="repositoryId">The repository identifier.</param>
        /// <returns>The dedupe volume instance provided by DVM</returns>
        private static IDedupeVolume OpenVolume(RepositoryConfiguration repositoryConfiguration, IDedupeVolumeManager dedupeVolumeManager, Guid repositoryId)
        {
            var desc = GetVolumeDescriptor(repositoryConfiguration, repositoryId);
            return dedupeVolumeManager.Mount(desc);
        }

        /// <summary>
        /// Initializes the new repository.
        /// </summary>
        /// <param name="dedupeVolumeManager">The dedupe volume manager.</param>
        /// <param name="config">The repository configuration.</param>
        private static void InitializeNewRepository(IDedupeVolumeManager dedupeVolumeManager, RepositoryConfiguration config)
        {
            // Cached data for this VolumeId is cleared before the new volume is opened.
            dedupeVolumeManager.ClearCache(config.VolumeId);

            // The volume is mounted only to create the root file system and is disposed right
            // after. The returned RootRpfsFileId must then be stored in the configuration.
            using (var volume = OpenVolume(config, dedupeVolumeManager, config.Id))
            {
                config.RootRpfsFileId = RepositoryFileSystem.InitializeFileSystem(volume);
            }
        }

        /// <summary>
        /// Waits for a task.
        /// </summary>
        /// <param name="transitionStatus">The transition status.</param>
        /// <param name="finishedStatus">The finished status.</param>
        private void WaitForTask(RepositoryStatus transitionStatus, RepositoryStatus finishedStatus)
        {
            // Already in the target state, so there is nothing to wait for.
            if (Status == finishedStatus)
            {
                return;
            }

            // Only a transition in progress is waited for. A faulted task sets Error here as well
            // as in the task continuation.
            if (Status == transitionStatus)
            {
                try
                {
                    _currentTask.Wait();
                }
                catch (AggregateException ex)
                {
                    _logger.WarnException(ex.Flatten(), "Caught exceptions waiting for repository task.  Status now set to Error.");
                    Status = RepositoryStatus.Error;
                }

                if (Status == finishedStatus)
                {
                    return;
                }
            }

            // Reached for every other state, e.g. reading FileSystem while Closed or Error, and
            // after a transition that ended somewhere other than the target.
            throw new RepositoryUnavailableException(Name, Status);
        }

        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:DisposeObjectsBeforeLosingScope",
            Justification = "Handled in Dispose.")]
        private void StartMountRepository(ProgressCallback progress)
        {
            // _currentTask holds the mount task itself, not the continuation, so waiting on it
            // rethrows mount failures as AggregateException.
            _currentTask = Task.Factory.StartNew(() => MountRepository(progress));
            _currentTask.ContinueWith(
                antecedent =>
                {
                    // Runs synchronously on the completing thread. It records Error and the first
                    // inner exception for status reporting.
                    if (antecedent.IsFaulted)
                    {
                        _logger.ErrorException(antecedent.Exception.Flatten(), "Error mounting repository '{0}'", Configuration.Specification.Name);
                        Status = RepositoryStatus.Error;
                        ErrorDetails = antecedent.Exception.Flatten().InnerExceptions.First();
                    }
                },
                TaskContinuationOptions.ExecuteSynchronously).IgnoreExceptions();
        }

        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:DisposeObjectsBeforeLosingScope",
            Justification = "Handled in Dispose.")]
        private Task StartUnmountRepository()
        {
            // _currentTask is the unmount task; the continuation returned below is what
            // ForceUnmountNetworkRepository waits on.
            _currentTask = Task.Factory.StartNew(() => UnmountRepository());
            var continuation = new Action<Task>(task =>
                {
                    if (!task.IsFaulted || task.Exception == null)
                    {
                        return;
                    }

                    var ex = task.Exception.Flatten();
                    _logger.ErrorException(ex, "Failed to unmount repository {0}", Name);
                    Status = RepositoryStatus.Error;
                    ErrorDetails = ex.InnerExceptions.First();
                });

            return _currentTask.ContinueWith(continuation, TaskContinuationOptions.ExecuteSynchronously).IgnoreExceptions();
        }

        /// <summary>
        /// Handles a recovery point being deleted.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RecoveryPointEventArgs"/> instance containing the event data.</param>
        private void RecoveryPointDeleted(object sender, RecoveryPointEventArgs e)
        {
            if (e.RecoveryPoint != null && e.RecoveryPoint.RepositoryId == Id)
            {
                RefreshStatistics(true);
            }
        }

        /// <summary>
        /// Unmounts the repository
        /// </summary>
        /// <remarks>
        /// This method should not be called out of a locked context
        /// </remarks>
        private void UnmountRepository()
        {
            // Throws when the repository was never mounted or a failed mount has released the
            // volume. Dispose relies on swallowing this.
            if (_dedupeVolume == null)
            {
                throw new RepositoryUnavailableException(RepositoriesLocalization.VolumeDoesNotExist);
            }

            // The staging area is dropped before the volume closes; it is not disposed here.
            CloseStagingArea();

            Status = RepositoryStatus.Unmounting;
            _logger.Debug("Closing repository '{0}'", Configuration.Specification.Name);

            // The deletion queue is destroyed even if the volume fails to unmount, but Status
            // reaches Closed only on success. Through StartUnmountRepository, a failure leaves
            // Unmounting until the continuation sets Error.
            try
            {
                // The volume object stays referenced; MountRepository disposes it on the next
                // mount, and Dispose releases it.
                _dedupeVolume.Unmount();
            }
            finally
            {
                DestroyDeletionQueue();
            }
            Status = RepositoryStatus.Closed;
        }

        /// <summary>
        /// Mounts the repository
        /// </summary>
        /// <remarks>
        /// This method should not be called from a locked context
        /// </remarks>
        /// <param name="progress">Allows the Mount operation to report progress as it is carried out.</param>
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "Verified.")]
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "if anything happens here we know its an error")]
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1500:VariableNamesShouldNotMatchFieldNames",
            MessageId = "version",
            Justification = "RefactoringSuppression")]
        private void MountRepository(ProgressCallback progress)
        {
            _logger.Debug("Opening repository '{0}'", Configuration.Specification.Name);

            // Replaced up front, so after a failed mount Files is empty rather than holding
            // RepositoryFile objects for a disposed volume.
            _files = new List<IRepositoryFile>();

            try
            {
                Status = RepositoryStatus.Mounting;
                ErrorDetails = null;

                // A volume kept from an earlier mount is released before a new one is opened,
                // because UnmountRepository does not dispose it.
                if (_dedupeVolume != null)
                {
                    _dedupeVolume.Dispose();
                    _dedupeVolume = null;
                }

                // reopen the dedupe volume than open the root file system
                _dedupeVolume = OpenVolume(Configuration, _dedupeVolumeManager, Id);

                _logger.Debug("Opening file system. Started.");
                try
                {
                    _repositoryFileSystem = RepositoryFileSystem.StartOpenFileSystem(
                        this, Configuration.RootRpfsFileId, _repositoryFileSystemObjectFactory, progress);
                    _repositoryFileSystem.WaitOpenFileSystem();
                }
                finally
                {
                    // In finally so the integrity event is raised even when opening the file
                    // system throws. The flag set by ReportFileSystemObjectError is consumed once
                    // per mount, however many objects were reported.
                    if (_integrityErrorDetected)
                    {
                        _integrityErrorDetected = false;

                        var eventDetailsInfo = new RepositoryIntegrityErrorEventDetailsInfo(Id, Name);
                        EventGenerator.GenerateEvent<RepositoryIntegrityErrorEvent, RepositoryIntegrityErrorEventDetailsInfo>(eventDetailsInfo);
                    }
                }
                _logger.Debug("Opening file system. Finished");

                // mount all file systems in the repository
                foreach (var fileConfiguration in Configuration.FileConfigurations)
                {
                    // find the file system in DVM
                    var fs = _dedupeVolume.FileSystems.FirstOrDefault(dfs => dfs.FileSystemDeviceId == fileConfiguration.FileSystemDeviceId);
                    // Every configured file must map to a file system the volume mounted, matched
                    // by FileSystemDeviceId. One missing mapping fails the whole mount.
                    if (fs == null)
                    {
                        throw new InvalidOperationException(RepositoriesLocalization.FileSystemWasNotMountedByDVM);
                    }

                    // add the file to the repository files
                    _files.Add(new RepositoryFile(this, fileConfiguration, fs));
                }

                // Needs _repositoryFileSystem, so it must come after the file system has opened.
                OpenStagingArea();

                _logger.Debug("Repository '{0}' mounted. Recovery points should be loaded later, if any.", Configuration.Specification.Name);

                // need to rebuild the deletion queue
                DestroyDeletionQueue();
                // The index manager is built over this queue, so the queue must exist first.
                _deletionQueue = _deletionQueueFactory.Create(this);
                _fileVersionIndexManager = _fileVersionIndexManagerFactory.CreateIndexManager(this, _deletionQueue);

                // Set last, so WaitForTask callers see Mounted only once the files, staging area,
                // deletion queue and index manager are all in place.
                Status = RepositoryStatus.Mounted;
            }
            catch (Exception ex)
            {
                // Releases what this attempt opened, leaving no volume and no deletion queue. The
                // rethrown exception faults the task, and the continuation in StartMountRepository
                // then sets Error.
                if (_dedupeVolume != null)
                {
                    _dedupeVolume.Dispose();
                    _dedupeVolume = null;
                }

                DestroyDeletionQueue();

                Win32ApiFailedException win32Ex = ex as Win32ApiFailedException;
                // 32 is the Win32 sharing-violation code, taken here to mean another core holds
                // the repository files open. It is turned into
                // RepositoryUsedByAnotherCoreException, and the original exception is only logged.
                if (win32Ex != null && win32Ex.ErrorCode == ErrorSharingViolation)
                {
                    _logger.ErrorException(win32Ex, "Failed to mount repository with id '{0}'", Id);
                    throw new RepositoryUsedByAnotherCoreException(
                        string.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.FailedToMountRepositoryThatIsInUseByAnotherCore, Name, _whiteLabelingService.WhiteLabelingInfo.CoreProductName));
                }
                
                throw;
            }
        }

        /// <summary>
        /// Destroys the deletion queue object.
        /// </summary>
        private void DestroyDeletionQueue()
        {
            // Cleared before the queue it was built over is disposed.
            _fileVersionIndexManager = null;
            if (_deletionQueue != null)
            {
                _deletionQueue.Dispose();
                _deletionQueue = null;
            }
        }

        /// <summary>
        /// Opens the staging area.
        /// </summary>
        private void OpenStagingArea()
        {
            CloseStagingArea();
            // Any previous staging area is only dropped, not disposed.
            _stagingArea = _stagingAreaFactory.Create(this, _repositoryFileSystem, _whiteLabelingService);
        }

        /// <summary>
        /// Closes the staging area.
        /// </summary>
        private void CloseStagingArea()
        {
            _stagingArea = null;
        }

        /// <summary>
        /// Checks to see if all the file specifications of the repository are available
        /// Note: used for network repositories that track 2 different file specifications to check if the shares are accessible
        /// </summary>
        /// <returns>true if all file specification shares can be reached, else false</returns>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Need this to check folders availability")]
        private bool FileSpecificationsAreAvailable()
        {
            // check if all the network repository file shares are accessible
            foreach (var fileConfiguration in Configuration.FileConfigurations)
            {
                // for each file
                try
                {
                    // check if the data path is valid
                    var directoryDataPath = new DirectoryInfo(fileConfiguration.Specification.DataPath);

                    // check if the metadata path is valid
                    var directoryMetadataPath = new DirectoryInfo(fileConfiguration.Specification.MetadataPath);

                    // if both are not valid
                    if (!directoryDataPath.Exists || !directoryMetadataPath.Exists)
                    {
                        // return false
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // any exceptions mean one of the shares is unaccessible
                    var error = string.Format(CultureInfo.InvariantCulture, "Network share folders {0} or {1} are unavailable", fileConfiguration.Specification.DataPath, fileConfiguration.Specification.MetadataPath);
                    _logger.DebugException(ex, error);

                    // return false
                    return false;
                }
            }

            // Also true when no files are configured. DirectoryInfo throws for null, empty or
            // malformed paths, and the catch above counts those as unavailable.
            return true;
        }

        /// <summary>
        /// Calculates the compression ratio used to store recovery points in this repository.
        /// </summary>
        /// <param name="forceRecalculation">If true, will force a recalculation of the compression ratio.  If false, will use cached value.</param>
        private void CalculateCompressionRatio(bool forceRecalculation = false)
        {
            // With compression off the ratio is fixed at 0 and no background work is started.
            if (!EnableCompression)
            {
                NativeStatistics.CompressionRatio = 0;
                return;
            }

            Task taskToWaitOn;

            lock (_recalculateCompressionRatioLock)
            {
                if (_recalculateCompressionRatioTask == null)
                {
                    // Runs in the background so Statistics does not block while every recovery
                    // point is queried. At most one run exists at a time, because a new task is
                    // started only while the field is null and the continuation below clears it.
                    _recalculateCompressionRatioTask = Task.Factory.StartNew(
                        () =>
                        {
                            ulong usedDiskSpace = 0;
                            ulong usedDiskSpaceAfterOptimization = 0;
                            usedDiskSpace = NativeStatistics.FileSystemStats.Aggregate(
                                usedDiskSpace,
                                (current, fileSystem) => current + (fileSystem.TotalSectors*fileSystem.SectorSize));
                            usedDiskSpaceAfterOptimization = NativeStatistics.FileSystemStats.Aggregate(
                                usedDiskSpaceAfterOptimization,
                                (current, fileSystem) =>
                                current + ((fileSystem.TotalSectors - fileSystem.AllocatedSectors)*fileSystem.SectorSize));
                            // With the two sums above this equals the allocated bytes, capacity
                            // minus free. Example: 100 total and 40 allocated sectors of 512 bytes
                            // give 51200 - 30720 = 20480.
                            ulong optimizationReclaimedSize = usedDiskSpace - usedDiskSpaceAfterOptimization;

                            IRecoveryPointsDictionary<IRecoveryPoint> rps =
                                _recoveryPointsProvider.QueryRecoveryPoints(this, true);
                            ulong totalDataInRepository =
                                rps.SelectMany(rp => rp.Value.VolumeImages).Aggregate(
                                    (ulong) 0, (current, vi) => current + vi.Size);

                            lock (_recalculateCompressionRatioLock)
                            {
                                // Both guards protect the ulong arithmetic. A zero total would
                                // divide by zero, and a reclaimed size above the total would wrap
                                // the unsigned subtraction; either case reports 0. Example: 81920
                                // bytes of volume images with 20480 allocated gives (81920 -
                                // 20480) / 81920 = 0.75.
                                if ((totalDataInRepository > 0) && (optimizationReclaimedSize <= totalDataInRepository))
                                {
                                    _lastCompressionRatio = (double) (totalDataInRepository - optimizationReclaimedSize)/
                                                           (double) totalDataInRepository;
                                }
                                else
                                {
                                    _lastCompressionRatio = 0;
                                }
                            }
                        });

                    // Clearing the field lets the next Statistics read start a fresh calculation.
                    // This runs whether the task succeeded or faulted.
                    _recalculateCompressionRatioTask.ContinueWith(
                        t =>
                        {
                            lock (_recalculateCompressionRatioLock)
                            {
                                _recalculateCompressionRatioTask = null;
                            }
                        }, TaskContinuationOptions.ExecuteSynchronously).IgnoreExceptions();
                }

                // A non-forced call returns the previous result at once, and the run just started
                // or still running updates it later. The very first call therefore reports 0.
                if (!forceRecalculation)
                {
                    NativeStatistics.CompressionRatio = _lastCompressionRatio;
                    return;
                }

                // Captured under the lock because the continuation may null the field as soon as
                // the task finishes.
                taskToWaitOn = _recalculateCompressionRatioTask;
            }

            // The wait must happen outside the lock: the task takes
            // _recalculateCompressionRatioLock to store its result, so waiting inside it would
            // deadlock.
            taskToWaitOn.Wait();

            lock (_recalculateCompressionRatioLock)
            {
                NativeStatistics.CompressionRatio = _lastCompressionRatio;
            }
        }

        /// <summary>
        /// Gets the volume file from the newly created directory.
        /// </summary>
        /// <param name="directory">The directory</param>
        /// <param name="header">The volume image header</param>
        /// <returns></returns>
        private static IFile GetOrCreateVolumeFile(IDirectory directory, VolumeImageHeader header)
        {
            // Same lookup as in CreateVolumeSnapshotBuilder; SingleOrDefault throws when two files
            // share the name.
            var file = directory.Files.SingleOrDefault(x => x.Name == header.ReplayInfo.Id.ToString());
            if (file == null)
            {
                _logger.Debug("Creating file for volume '{0}'", header.Name);
                file = directory.CreateOrOpenFile(header.ReplayInfo.Id.ToString());
            }
            return file;
        }

        /// <summary>
        /// Updates the repository status.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Need this to check folders availability")]
        private void UpdateRepositoryStatus()
        {
            try
            {
                // Any exception other than the three below propagates to the caller of
                // RefreshRepositoryInfo.
                _verifyRepositoryLocationsHelper.VerifyAvailability(false);
            }
            catch (InvalidOperationException)
            {
                // spoiled recovery point file system detected
            }
            catch (RepositoryUnavailableException)
            {
                // local directory does not exist directory is probably locked as well
            }
            catch (NetworkRepositoryUnreachableException)
            {
                // both network shares are gone, repository is not accessible
            }
        }
    }
}
