/*
 * Migrates an agent's volume images from an origin repository to a target repository and keeps
 * per-image progress in a database client opened for that agent.
 * PerformClientSpecificInitialization must run first, because every other member reads or writes
 * through the client it opens. GetVolumesToMigrate picks and orders the images, and
 * BuildMigrationPlan turns them into numbered progress records. CreateVolumeImagesMigrators reads
 * back the unfinished records and groups them by recovery point. Progress updates go through
 * WriteVolumesMigrationProgress. MigrationFinished sets a flag that lets Dispose delete the
 * progress database directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.Events;
using Replay.Core.Implementation.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.Buffers;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.Logging;
using Replay.Core.Implementation.RecoveryPoints;

namespace Replay.Core.Implementation.O3E.Phantom.Migration
{
    /// <summary>
    /// Agent-level migration worker whose base class drives the steps; this class supplies image
    /// selection and keeps progress in a per-agent database.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is my favorite style cop warning!")]
    internal class AgentMigrationWorker : AgentMigrationWorkerBase, IAgentMigrationWorker
    {
        /// <summary>
        /// Inclusive lower bound on recovery point creation time. Points created before it are not
        /// migrated.
        /// </summary>
        private readonly DateTime _boundaryDate;
        private readonly Guid _originRepositoryId;
        
        /// <summary>
        /// Created in InitializeDatabaseClientProvider and used by every progress read and write,
        /// so it is null until initialization has run.
        /// </summary>
        private DatabaseClient.Contracts.DatabaseClient.IDatabaseClient<VolumeImageMigrationProgressInfo> _volumesMigrationProgressClient;
        /// <summary>
        /// Set only by MigrationFinished. Dispose deletes the progress database directory only when
        /// this is true.
        /// </summary>
        private bool _finished;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public AgentMigrationWorker(AgentMigrationProgressInfo agentMigrationProgressInfo, 
            MigrationConfiguration migrationConfiguration, 
            IRecoveryPointsStorage recoveryPointsStorage, 
            IConfigurationService configurationService, 
            IVolumeImageFactory volumeImageFactory, 
            IO3ERepository targetRepository, 
            IEventGenerator eventGenerator, 
            IBufferService bufferService, 
            Action<ulong> progress,
            DateTime boundaryDate)
            : base(agentMigrationProgressInfo, 
            migrationConfiguration, 
            recoveryPointsStorage,
            configurationService, 
            volumeImageFactory, 
            targetRepository, 
            eventGenerator, 
            bufferService, 
            progress)
        {
            _boundaryDate = boundaryDate;
            _originRepositoryId = agentMigrationProgressInfo.OriginRepositoryId;
        }
        
        /// <summary>
        /// Builds the transfer list from the agent's recovery points in the origin repository that
        /// were created on or after the boundary date.
        /// </summary>
        protected override List<IVolumeImage> GetVolumesToMigrate(Guid agentId)
        {
            _logger.Debug("Building new migration plan for agent with id: '{0}'", agentId);
            var recoveryPoints =
                RecoveryPointsStorage.QueryRecoveryPoints(agentId).Values
                .Where(x => x.UtcCreateTimestamp >= _boundaryDate && x.RepositoryId == _originRepositoryId);
            // Newest first, so the base image that closes each volume's chain is met after the
            // newer incrementals that depend on it.
            var sortedRecoveryPoints = recoveryPoints.OrderByDescending(x => x.UtcCreateTimestamp).ToList();
            var imagesFromMigrationPlan = new List<IVolumeImage>();
            var volumesToExclude = new HashSet<Guid>();
            foreach (var recoveryPoint in sortedRecoveryPoints)
            {
                var volumeImages = recoveryPoint.VolumeImages.ToList();

                // An image is added to the plan unless a newer recovery point already held a base
                // image for the same driver volume.
                var imagesToInclude = volumeImages.Where(x => !volumesToExclude.Contains(x.DriverVolumeId));
                imagesFromMigrationPlan.AddRange(imagesToInclude);
                volumesToExclude.AddRange(
                    volumeImages.Where(x => x.IsBaseImage)
                        .Select(x => x.DriverVolumeId)); 
            }
            // Images left out of the plan above still get migrated; they are only moved behind the
            // plan images. For example, with volume V in R3 (incremental, newest), R2 (base) and
            // R1 (incremental), R3 and R2 go into the plan, and R1 is appended afterwards. The
            // final order is R2, R3, R1.
            var toMigrate = sortedRecoveryPoints.SelectMany(x => x.VolumeImages).Except(imagesFromMigrationPlan);
            var orderedToTransfer = new List<IVolumeImageInternal>();
            orderedToTransfer.AddRange(imagesFromMigrationPlan.Cast<IVolumeImageInternal>().OrderBy(x => x.UtcCreatedTimestamp));
            orderedToTransfer.AddRange(toMigrate.Cast<IVolumeImageInternal>().OrderBy(x => x.UtcCreatedTimestamp));

            // Images already found among the recovery points queried by the target repository id
            // are removed, so only images not yet there are returned.
            var targetRepositoryVms = RecoveryPointsStorage.QueryRecoveryPoints(TargetRepository.Id).Values.SelectMany(x => x.VolumeImages).Cast<IVolumeImageInternal>();
            var toTransfer = orderedToTransfer.Except(targetRepositoryVms).Cast<IVolumeImage>().ToList();
            return toTransfer;
        }
        
        /// <summary>
        /// The progress records are inserted only after duplicate checking and epoch renumbering
        /// have run on them.
        /// </summary>
        protected override void BuildMigrationPlan(List<IVolumeImage> volumeImages)
        {
            var progresses = CreateProgresses(volumeImages);

            CheckDuplicatesAndReassignEpochNumbers(progresses, volumeImages);

            _volumesMigrationProgressClient.InsertRange(progresses);
        }

        protected override IList<IVolumeImageGroupMigrator> CreateVolumeImagesMigrators()
        {
            var migrators = new List<IVolumeImageGroupMigrator>();

            // Only NotStarted or InProgress records are resumed, in the Number order set by
            // CreateProgresses.
            VolumeImageMigrationProgressInfo[] volumeImagesProgressesToMigrate =
                _volumesMigrationProgressClient.SelectAll()
                    .Where(
                        x =>
                            x.MigrationState != VolumeImageMigrationStatus.Finished
                            && x.MigrationState != VolumeImageMigrationStatus.Failed)
                    .OrderBy(y => y.Number).ToArray();

            if (volumeImagesProgressesToMigrate.Any())
            {

                var migratedVolumeImages = new List<IVolumeImage>();
                foreach (var progress in volumeImagesProgressesToMigrate)
                {
                    var vi = RecoveryPointsStorage.FindVolumeImageByReallyUniqueId(
                            progress.VolumeImageReallyUniqueId);
                    if (vi != null)
                    {
                        migratedVolumeImages.Add(vi);
                    }
                    else
                    {
                        // A progress record whose image can no longer be found aborts migrator
                        // creation instead of being skipped.
                        throw new InvalidOperationException(O3ELocalization.MigrationMissingVolume);
                    }
                }
                // One migrator per recovery point, ordered by the creation time of the group's
                // first image. Each migrator gets its images and the progress records matched by
                // unique id.
                var volumeGroups = migratedVolumeImages.GroupBy(x => x.RecoveryPointId).OrderBy(x => x.FirstOrDefault().UtcCreatedTimestamp);
                migrators.AddRange(
                    volumeGroups.Select(
                        g =>
                        CreateVolumeGroupImagesMigrator(g.Select(x => x).ToList(),
                            g.Select(x => volumeImagesProgressesToMigrate.First(y => y.VolumeImageReallyUniqueId == x.ReallyUniqueId)).ToList())));
            }

            // Empty when every record is Finished or Failed.
            return migrators;
        }

        protected override void MigrationFinished()
        {
            _finished = true;
        }

        protected override void PerformClientSpecificInitialization(AgentMigrationProgressInfo agentMigrationProgress)
        {
            InitializeDatabaseClientProvider(agentMigrationProgress);

            // For a Running status, all progress records already stored for this agent are removed
            // before the plan is rebuilt.
            if (agentMigrationProgress.Status == MigrationStatus.Running)
            {
                CleanObsoleteDatabaseData();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Someone should really remove that annoying rule...")]
        protected override void Dispose(bool disposing)
        {
            // The base class is disposed before the progress client is closed.
            base.Dispose(disposing);
            var migrationProgressConfig =
                _volumesMigrationProgressClient.ReadConfiguration() as DatabaseClient.Contracts.DatabaseClient.IClientConfiguration;
            if (migrationProgressConfig != null)
            {
                _volumesMigrationProgressClient.Dispose();
                try
                {
                    // The directory is deleted only after a completed migration, so an interrupted
                    // run keeps its progress database.
                    if (_finished)
                        System.IO.Directory.Delete(migrationProgressConfig.DatabasePath, true);
                }
                catch (Exception ex)
                {
                    // A failed delete is logged and swallowed, so Dispose does not throw for it.
                    _logger.DebugException(ex, "Couldn't delete directory with migration progress databases. That's not a big issue, but still not so good.");
                }
            }
        }

        protected override void WriteVolumesMigrationProgress(VolumeImageMigrationProgressInfo migrationProgress)
        {
            _volumesMigrationProgressClient.Update(migrationProgress);
        }

        protected override IEnumerable<IVolumeImage> GetOriginalVolumeImages()
        {
                // The result is only valid once every record has reached Finished or Failed.
                var migrationStatesOfAllImages = _volumesMigrationProgressClient.SelectAll();
                if (migrationStatesOfAllImages.Any(x => x.MigrationState == VolumeImageMigrationStatus.InProgress || x.MigrationState == VolumeImageMigrationStatus.NotStarted))
                {
                    throw new AgentMigrationException(O3ELocalization.MigratedDataCorrupted);
                }
                // Failed records are left out. Finished records are resolved back to their volume
                // images in storage.
                var migratedImages = migrationStatesOfAllImages.Where(x => x.MigrationState == VolumeImageMigrationStatus.Finished);
                return migratedImages.Select(x => RecoveryPointsStorage.FindVolumeImageByReallyUniqueId(x.VolumeImageReallyUniqueId)).ToList();
        }

        protected override IList<VolumeImageMigrationProgressInfo> GetCorruptedVolumeImageProgressInfos()
        {
            // Failed records are reported as the corrupted ones.
            return _volumesMigrationProgressClient.Where(x => x.MigrationState, DatabaseClient.Contracts.SelectionProvider.Is.EqualTo,
                VolumeImageMigrationStatus.Failed).Select();
        }

        private static IList<VolumeImageMigrationProgressInfo> CreateProgresses(IList<IVolumeImage> volumeImages)
        {
            // Starts at -1 so the pre-increment numbers the images 0, 1, 2… in list order, which
            // is the order CreateVolumeImagesMigrators resumes in.
            int number = -1;
            return volumeImages.Select(vi =>
            {
                bool incrementalAsBase = false;
                // A non-orphaned incremental whose previous image is not in the list is flagged
                // IncrementalAsBase. Base images and orphaned images are never flagged.
                if (!vi.IsBaseImage && !vi.IsOrphaned)
                {
                    if (!volumeImages.Contains(vi.PreviousImage))
                    {
                        incrementalAsBase = true;
                    }
                }
                return new VolumeImageMigrationProgressInfo()
                {
                    VolumeImageReallyUniqueId = vi.ReallyUniqueId,
                    MigrationState = VolumeImageMigrationStatus.NotStarted,
                    Number = ++number,
                    IncrementalAsBase = incrementalAsBase,
                    VolumeImageCreationTimestamp = vi.UtcCreatedTimestamp
                };
            }).ToList();
        }

        private void CleanObsoleteDatabaseData()
        {
            var progressForAllImages = _volumesMigrationProgressClient.SelectAll();

            if (progressForAllImages.Any())
            {
                // Removes every stored record one by one, which leaves the table empty for the new
                // plan.
                progressForAllImages.ForEach(image => _volumesMigrationProgressClient.Remove(image));
            }
        }

        private void InitializeDatabaseClientProvider(AgentMigrationProgressInfo agentMigrationProgress)
        {
            DatabaseClient.Contracts.DatabaseClient.IDatabaseClientProvider databaseClientProvider =
                new DatabaseClient.Implementation.DatabaseClient.DatabaseClientProvider();
            // The adjuster is keyed by agent id, which separates each agent's progress database.
            var databaseConfigurationAdjuster = new DatabaseClientConfigurationAdjuster(agentMigrationProgress.AgentId.ToString());

            _volumesMigrationProgressClient = databaseClientProvider.GetClient<VolumeImageMigrationProgressInfo>(
                ConfigurationService, databaseConfigurationAdjuster);
            // The connection is opened here. All later Select, Insert, Update and Remove calls
            // depend on it.
            _volumesMigrationProgressClient.OpenConnection();
        }
    }
}
