/*
 * Loads the volume snapshots that a set of O3E devices hold for one repository into the snapshot
 * registry, reports progress as it goes and raises an event for each snapshot it loads. Load first
 * clears the metadata cache and counts the non-empty epoch directories on every device to get a
 * progress total. It then loads one device at a time; on each device the agent directories run in
 * parallel on up to eight threads, while the volumes and epochs of a single agent run one after
 * another. Marker files in each epoch directory decide whether a snapshot is loaded, skipped or
 * deleted, and corrupted snapshots are deleted and gathered into one repository event per device.
 * When a device is finished, leftover temp user files in its cores directory are removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.R3;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Repository;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// Creates instances of <see cref="IO3EVolumeSnapshotRegistry"/> and <see cref="IV2VDeviceCollection"/> from given devices
    /// </summary>
    internal class O3EVolumeSnapshotsLoaderFromRepository : IO3EVolumeSnapshotsLoader
    {
        /// <summary>
        /// One static logger serves every instance and every worker thread.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Taken from the params array as given, so it may hold null entries;
        /// GetNumberOfSnapshotsToLoad counts those as zero, and Load then skips them.
        /// </summary>
        private readonly IO3EDeviceInternal[] _devices;
        private readonly O3ELowLevelConfiguration _lowLevelConfiguration;
        /// <summary>
        /// Passed into every O3EVolumeSnapshot that is built, and asked to resolve incomplete
        /// snapshots once all of a volume's epochs have been read.
        /// </summary>
        private readonly IO3EVolumeSnapshotRegistryInternal _volumeSnapshotRegistry;
        private readonly IO3EMetadataCachingService _metadataCachingService;
        private readonly IEventGenerator _eventGenerator;
        /// <summary>
        /// Selects both the snapshots directory that is read and the cores subdirectory that is
        /// searched for temp users.
        /// </summary>
        private readonly O3ERepositoryId _repositoryId;

        /// <summary>
        /// Initializes a new instance of the <see cref="O3EVolumeSnapshotsLoaderFromRepository"/> class
        /// </summary>
        /// <param name="lowLevelConfiguration">Low level configuration</param>
        /// <param name="volumeSnapshotRegistry">Snapshot registry</param>
        /// <param name="metadataCachingService">Metadata caching service</param>
        /// <param name="eventGenerator">Event generator</param>
        /// <param name="repositoryId">Repository Id</param>
        /// <param name="devices">Devices</param>
        public O3EVolumeSnapshotsLoaderFromRepository(
            O3ELowLevelConfiguration lowLevelConfiguration,
            IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry,
            IO3EMetadataCachingService metadataCachingService,
            IEventGenerator eventGenerator,
            O3ERepositoryId repositoryId,
            params IO3EDeviceInternal[] devices)
        {
            // The array reference is stored as passed, so a caller holding the same array shares
            // it with this instance.
            _devices = devices;
            _lowLevelConfiguration = lowLevelConfiguration;
            _repositoryId = repositoryId;
            _volumeSnapshotRegistry = volumeSnapshotRegistry;
            _metadataCachingService = metadataCachingService;
            _eventGenerator = eventGenerator;
        }

        /// <summary>
        /// Event raised when a snapshot is loaded
        /// </summary>
        public event EventHandler<VolumeSnapshotsLoaderEventArgs> VolumeSnapshotLoaded;

        /// <summary>
        /// Loads snapshots
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="progressCallback">Progress callback</param>
        public void Load(CancellationToken cancellationToken, ProgressCallback progressCallback)
        {
            // The cache is dropped before the reload so that its short snapshot descriptions are
            // rebuilt from UpdateVeryShortSnapshotDescription calls during this load.
            _metadataCachingService.DropMetadataCache();

            long snapshotsLoaded = 0;
            // Counts are taken once, up front, so every device's directory tree is walked twice:
            // here to count and again in LoadSnapshotsFromDevice.
            var devices = _devices.Select(x => Tuple.Create(x, GetNumberOfSnapshotsToLoad(x))).ToList();
            // This total is the denominator of every progress report. It counts non-empty epoch
            // directories, some of which may later be skipped or deleted rather than loaded.
            ulong snapshotsToLoad = devices.Select(x => x.Item2).Sum();

            // Runs on the parallel worker threads, so Interlocked keeps the count exact, but
            // progressCallback itself may run on several threads at once and its reports may
            // arrive out of order. Only snapshots that LoadSnapshotFromDirectory returns true for
            // are counted.
            Action snapshotLoadedCallback = () =>
                {
                    Interlocked.Increment(ref snapshotsLoaded);
                    if (progressCallback != null)
                    {
                        progressCallback((ulong)snapshotsLoaded, snapshotsToLoad);
                    }
                };

            // Devices with a count of zero are skipped. This covers null entries and devices whose
            // snapshots directory could not be opened.
            foreach (var device in devices.Where(device => device.Item2 != 0))
            {
                LoadSnapshotsFromDevice(device.Item1, cancellationToken, snapshotLoadedCallback);
            }

            // The final report forces completion even when some counted snapshots were not loaded;
            // for example, with 10 counted and 2 skipped, the reports climb to 8/10 and then jump
            // to 10/10.
            if (progressCallback != null)
            {
                progressCallback(snapshotsToLoad, snapshotsToLoad);
            }
        }

        /// <summary>
        /// Counts the non-empty directories three levels below the repository's snapshots
        /// directory, following the agent, volume and epoch layout that LoadSnapshotsFromDevice
        /// walks.
        /// </summary>
        private ulong GetNumberOfSnapshotsToLoad(IO3EDeviceInternal device)
        {
            ulong result = 0;
            if (device != null)
            {
                var path = O3EPath.BuildSnapshotsDirectoryPath(device, _repositoryId);
                IO3EDirectory repositoryDirectory;
                try
                {
                    // An InvalidOperationException from opening the directory is read as "this
                    // device has nothing for this repository", and the device is given a count of
                    // zero.
                    repositoryDirectory = device.OpenDirectory(path, false, true);
                }
                catch (InvalidOperationException)
                {
                    _logger.Info("Device '{0}' does not have snapshots associated with this core", device.Name);
                    return result;
                }

                // Walks agent directories, then volume directories, then epoch directories, and
                // counts only the epoch directories that are not empty.
                result = (ulong)repositoryDirectory
                     .Subdirectories
                    .SelectMany(x => x.Subdirectories)
                    .SelectMany(x => x.Subdirectories.Where(y => !y.IsEmpty()))
                    .LongCount();
            }

            return result;
        }

        /// <summary>
        /// Searches the repository's directory under the cores root for files whose name contains
        /// "tempUser". For each one it removes the session user of the same name, if one exists,
        /// and then deletes the file.
        /// </summary>
        private void CleanupLeftoverTempUsersIfAny(IO3EDevice device)
        {
            var path = O3EPath.Combine(O3EPath.BuildCoresRootDirectoryPath(device), $"{_repositoryId}");
            var repositoryDirectory = device.OpenDirectory(path, false, true);
            var tempUsers = repositoryDirectory.Files.Where(x => x.Name.Contains("tempUser")).ToList();
            var internalDevice = (IO3EDeviceInternal)device;
            foreach (var tempUser in tempUsers)
            {
                if (internalDevice.ParentStorageGroup.ParentSession.UserManagement.Users.Contains(tempUser.Name))
                {
                    internalDevice.ParentStorageGroup.ParentSession.UserManagement.Remove(tempUser.Name);
                }

                internalDevice.DeleteFile(tempUser.FullPath);
            }
        }

        /// <summary>
        /// Runs the whole load for a single device: it removes migrating agents, loads the
        /// remaining agents in parallel, reports any corrupted snapshots, and then cleans up temp
        /// users.
        /// </summary>
        private void LoadSnapshotsFromDevice(IO3EDevice device, CancellationToken cancellationToken, Action snapshotLoadedCallback)
        {
            // directory structure:
            // \agents\<agentId>\table.info
            // \agents\<agentId>\<volumeDriverId>\<epoch>\snapshot.info
            // \agents\<agentId>\<volumeDriverId>\<epoch>\metadata.info
            var snapshotsPath = O3EPath.BuildSnapshotsDirectoryPath(device, _repositoryId);
            var repositoryDirectory = device.OpenDirectory(snapshotsPath, false, true);

            // Identifies migrating agents ( those use raw container and do not migrate with data )
            var agentsDirectories = repositoryDirectory.Subdirectories.ToList();

            // Pre-process obsolete migration agents
            DeleteObsoleteMigrationAgents(agentsDirectories);

            // The listing is read again because DeleteObsoleteMigrationAgents has just removed the
            // migrating agent directories from the device.
            agentsDirectories = repositoryDirectory.Subdirectories.ToList();
            // Caps the number of workers at the smaller of the processor count and 8; for example,
            // 4 processors gives 4 workers and 16 processors gives 8.
            var maxThreads = Math.Min(Environment.ProcessorCount, 8);
            _logger.Trace("Will use '{0}' threads to load snapshots from repository", maxThreads);
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = maxThreads,
                CancellationToken = cancellationToken,
            };

            // A concurrent list is used because several agent workers add corrupted entries at the
            // same time.
            var corruptedSnapshots = new ConcurrentList<string>();
            // If the token is cancelled, Parallel.ForEach throws, and the corruption event and the
            // temp user cleanup below are not run for this device.
            Parallel.ForEach(
                agentsDirectories,
                parallelOptions,
                agentDirectory =>
                    {
                        LoadSnapshotsForAgent(
                            device,
                            cancellationToken,
                            snapshotLoadedCallback,
                            agentDirectory,
                            corruptedSnapshots);
                    });

            // Every entry has the form agent#volume#epoch, as built in LoadSnapshot, so
            // Split('#').First() yields the agent GUID used for AgentIds.
            if (corruptedSnapshots.Any())
            {
                var details = new R3RepositoryEventDetailsInfo(_repositoryId.RepositoryId, _volumeSnapshotRegistry.RepositoryName)
                    {
                        Reason = string.Format(
                            CultureInfo.InvariantCulture,
                            O3ELocalization.RecoveryPointsCorrupted,
                            string.Join(",", corruptedSnapshots.Select(x => $"'{x}'"))),
                        AgentIds = new Replay.Core.Contracts.Agents.AgentIdsCollection(corruptedSnapshots.Select(x => Guid.Parse(x.Split('#').First())))
                    };
                // At most one corruption event is raised per device, and it lists every corrupted
                // snapshot found on that device.
                _eventGenerator.GenerateEvent(typeof(R3RepositoryCorruptedRecoveryPointsEvent), details);
            }

            // Cleanup leftover temp users from previous runs ( in case of unexpected shutdown for example )
            CleanupLeftoverTempUsersIfAny(device);
        }

        /// <summary>
        /// Handles a single agent on one worker thread, going through its volumes and their epochs
        /// in order. A volume or agent directory whose name is not a GUID makes the Guid.Parse call
        /// below throw, and that exception is not caught by LoadSnapshot's handlers.
        /// </summary>
        private void LoadSnapshotsForAgent(
            IO3EDevice device,
            CancellationToken cancellationToken,
            Action snapshotLoadedCallback,
            IO3EDirectory agentDirectory,
            ICollection<string> corruptedSnapshots)
                {
            _logger.Trace("Loading O3E volume snapshots for agent '{0}'", agentDirectory.Name);
            var volumeDirectories = agentDirectory.Subdirectories.ToList();
            foreach (var volumeDirectory in volumeDirectories)
                    {
                _logger.Trace("Loading O3E volume snapshots of volume '{0}'", volumeDirectory.Name);
                var snapshotDirectories = volumeDirectory.Subdirectories.ToList();
                foreach (var snapshotDirectory in snapshotDirectories)
                        {
                    LoadSnapshot(
                        device,
                        cancellationToken,
                        snapshotLoadedCallback,
                        agentDirectory,
                        corruptedSnapshots,
                        volumeDirectory,
                        snapshotDirectory);
                        }

                // Runs only after every epoch of the volume has been attempted, so the registry
                // sees the full set of snapshots that loaded.
                _volumeSnapshotRegistry.ResolveIncompleteSnapshots(Guid.Parse(agentDirectory.Name), Guid.Parse(volumeDirectory.Name));
                    }
                }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "If loading of one snap failed, we don't want to fail everything")]
        private void LoadSnapshot(
            IO3EDevice device,
            CancellationToken cancellationToken,
            Action snapshotLoadedCallback,
            IO3EDirectory agentDirectory,
            ICollection<string> corruptedSnapshots,
            IO3EDirectory volumeDirectory,
            IO3EDirectory snapshotDirectory)
        {
            // Failures are split by type: a deletion marker deletes the directory without
            // reporting it, an InvalidOperationException deletes it and reports it as corrupted,
            // cancellation is rethrown, and any other error is only logged.
            try
            {
                // Checked before each epoch so that a cancel stops the work between snapshots. The
                // OperationCanceledException catch sits ahead of the general catch below, so
                // cancellation always propagates.
                cancellationToken.ThrowIfCancellationRequested();

                _logger.Trace(
                    "Loading O3E volume snapshot agent id '{0}', volume id '{1}', epoch '{2}'",
                    agentDirectory.Name,
                    volumeDirectory.Name,
                    snapshotDirectory.Name);

                // The timing is used only in the trace message that follows a successful load.
                var before = Stopwatch.GetTimestamp();
                // Because the name parsing happens inside the try, a FormatException here falls
                // into the general catch, and the directory is left untouched on disk.
                var result = LoadSnapshotFromDirectory(
                    device,
                    snapshotDirectory,
                    Guid.Parse(agentDirectory.Name),
                    Guid.Parse(volumeDirectory.Name),
                    uint.Parse(snapshotDirectory.Name, CultureInfo.InvariantCulture));
                var after = Stopwatch.GetTimestamp();
                var elapsed = (after - before) / (double)Stopwatch.Frequency;

                // A false result means the snapshot was deliberately skipped (doomed while its
                // snapshot file still exists, or being replicated), so it is not counted toward
                // progress.
                if (result)
                {
                    _logger.Trace(
                        "Loaded O3E volume snapshot agent id '{0}', volume id '{1}', epoch '{2}' for '{3}'",
                        agentDirectory.Name,
                        volumeDirectory.Name,
                        snapshotDirectory.Name,
                        TimeSpan.FromSeconds(elapsed));
                    snapshotLoadedCallback();
                }
            }
            catch (SnapshotIsMarkedForDeletionException)
            {
                _logger.Debug(
                    "Snapshot '{0}:{1}:{2}' has been marked for deletion and will be removed right now",
                    agentDirectory.Name,
                    volumeDirectory.Name,
                    snapshotDirectory.Name);
                try
                {
                    // A failed delete is logged and not rethrown, so the other snapshots keep
                    // loading.
                    snapshotDirectory.Delete();
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Delete directory failed");
                }
            }
            catch (InvalidOperationException e)
            {
                // InvalidOperationException is how LoadSnapshotFromDirectory reports that a
                // snapshot is corrupted, either a missing completion marker or a snapshot that
                // failed to construct.
                _logger.ErrorException(
                    e,
                    "Failed to load snapshot '{0}' because it is corrupted. It will be deleted now",
                    snapshotDirectory.Name);

                // This key format is what the corruption event later splits on '#'.
                corruptedSnapshots.Add(string.Join("#", agentDirectory.Name, volumeDirectory.Name, snapshotDirectory.Name));
                try
                {
                    // Snapshot does not meet minimum consistency criteria. Let's delete it
                    snapshotDirectory.Delete();
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Delete directory failed");
                }
            }
            catch (OperationCanceledException)
            {
                // ReSharper disable once ExceptionNotDocumented
                // We don't want to log this exception as something unexpected
                throw;
            }
            catch (Exception e)
            {
                // The snapshot is neither counted nor deleted nor reported as corrupted; it stays
                // on disk as it was.
                _logger.ErrorException(
                    e,
                    "Failed to load snapshot '{0}' due to unexpected error which could be a defect in managed code or/and in O3E system",
                    snapshotDirectory.Name);
            }
        }

        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Everytime I explain to you why Dispose should not be called but now I ask you just to leave me alone")]
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Complexity is good")]
        private bool LoadSnapshotFromDirectory(IO3EDevice device, IO3EDirectory snapshotDirectory, Guid agentId, Guid volumeDriverId, UInt32 epochNumber)
        {
            // The identifier's string form is the prefix of every file name looked up below, such
            // as "<prefix>-metadata" and "<prefix>-snapshot".
            var snapshotIdentifier = new SnapshotIdentifier(agentId, volumeDriverId, epochNumber);
            var snapshotFolderPrefix = $"{snapshotIdentifier}";

            // Does epoch that cannot be used due to some failure exist?
            if (snapshotDirectory.ContainsFile("doomed"))
            {
                // With the doomed marker present, a missing snapshot file leads to the directory
                // being deleted, while an existing one leads to the directory being kept and
                // skipped.
                var doomedFile = snapshotDirectory.FindFile(
                    string.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotFolderPrefix, "snapshot"),
                    true,
                    false);

                // if O3E snapshot was removed before the actual O3E snapshot removal call, we need to remove file ourselves.
                if (doomedFile == null)
                {
                    throw new SnapshotIsMarkedForDeletionException();
                }

                return false;
            }

            // Does migrating agent have at least one snapshot
            if (snapshotDirectory.ContainsFile("renegade"))
            {
                // remnants of deleted agents
                throw new SnapshotIsMarkedForDeletionException();
            }

            // Is epoch being filled from the source device
            if (snapshotDirectory.ContainsFile("stranger"))
            {
                // This snapshot is currently being used in replication and it's unstable
                _logger.Debug("Snapshot '{0}' is being replicated now, will skip it", snapshotFolderPrefix);
                // The cache records the Replicating state so that the snapshot stays visible while
                // it is not loaded.
                _metadataCachingService.UpdateVeryShortSnapshotDescription(
                    agentId,
                    volumeDriverId,
                    epochNumber,
                    O3EVolumeSnapshotCreationState.Replicating,
                    device);

                return false;
            }

            // Is epoch exported
            if (snapshotDirectory.ContainsFile("condemned"))
            {
                // This snapshot is no longer stable due to export
                throw new SnapshotIsMarkedForDeletionException();
            }

            // Does migrating agent have at least one snapshot
            if (snapshotDirectory.ContainsFile("fetus"))
            {
                // Do not load incomplete snapshots
                throw new SnapshotIsMarkedForDeletionException();
            }

            // The marker checks above run first; once none of them apply, a missing completion
            // marker counts as corruption, and the directory is deleted and reported.
            var isCompleted = snapshotDirectory.ContainsFile("fine-and-shiny");
            if (!isCompleted)
            {
                throw new InvalidOperationException(O3ELocalization.SnapshotSpecificationCorrupted);
            }

            // Snapshot metadata
            var snapshotSpecificationFileName = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotFolderPrefix, "metadata");
            // A "<prefix>-metadata.bak" file takes precedence: any existing "<prefix>-metadata"
            // file is deleted, and the .bak file is renamed to take its place.
            var backupRootFile = string.Format(CultureInfo.InvariantCulture, "{0}.bak", snapshotSpecificationFileName);
            var bakFile = snapshotDirectory.FindFile(backupRootFile, false, true);
            O3EDataFile specificationFile;
            if (bakFile != null && bakFile.Exists)
            {
                // Recovering from write failure
                var oldFile = snapshotDirectory.FindFile(snapshotSpecificationFileName, false, true);
                if (oldFile != null && oldFile.Exists)
                {
                    oldFile.Delete();
                }

                // Rename .bak file and consider this file metadata
                specificationFile = new O3EDataFile(bakFile, _lowLevelConfiguration);
                specificationFile.Rename(O3EPath.Combine(snapshotDirectory.FullPath, snapshotSpecificationFileName));
            }
            else
            {
                var file = snapshotDirectory.FindFile(snapshotSpecificationFileName, true, true);
                specificationFile = new O3EDataFile(file, _lowLevelConfiguration);
            }

            // If the "<prefix>-snapshot" file is missing, the "<prefix>-snapshot-incomplete" file
            // is used instead.
            var snapInfoFile = snapshotDirectory.FindFile(
                string.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotFolderPrefix, "snapshot"),
                false,
                true);

            // Snapshot snapshot-complete file recovery. If the snapshot is truly not fully written
            // it will find its way into snapshot recovery file metadata.snapshot-incomplete
            if (snapInfoFile == null || !snapInfoFile.Exists)
            {
                snapInfoFile = snapshotDirectory.FindFile(
                    string.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotFolderPrefix, "snapshot-incomplete"),
                    true,
                    true);
            }

            var snapshotFile = new O3ESnapshotDataFile(snapInfoFile, _lowLevelConfiguration);
            O3EVolumeSnapshot snap;
            try
            {
                // Any exception from the constructor is wrapped as an InvalidOperationException,
                // so LoadSnapshot treats it as corruption, deletes the directory and reports it.
                snap = new O3EVolumeSnapshot(
                    snapshotFile,
                    specificationFile,
                    _volumeSnapshotRegistry,
                    snapshotIdentifier,
                    null,
                    null,
                    null,
                    true);
            }
            catch (Exception e)
            {
                // Corrupted snapshot or snapshot specification file
                throw new InvalidOperationException(O3ELocalization.SnapshotSpecificationCorrupted, e);
            }

            // The event is raised on a worker thread, so handlers may run concurrently for
            // different agents.
            if (VolumeSnapshotLoaded != null)
            {
                VolumeSnapshotLoaded(this, new VolumeSnapshotsLoaderEventArgs(snap, agentId, volumeDriverId, epochNumber, snapshotFolderPrefix));
            }

            // The cached state is InProgressRolledBack when the specification marks the snapshot
            // as incomplete and created after a rollback; otherwise it is Completed.
            var snapCreationState = snap.Specification.IncompleteInfo.IncompleteCreatedAfterRollback
                                        ? O3EVolumeSnapshotCreationState.InProgressRolledBack
                                        : O3EVolumeSnapshotCreationState.Completed;
            _metadataCachingService.UpdateVeryShortSnapshotDescription(
                agentId,
                volumeDriverId,
                epochNumber,
                snapCreationState,
                device);

            // Linkage is taken only after the snapshot is registered and its state is cached.
            if (snap.GetNeedsTakingLinkageFromO3E())
            {
                snap.TakeLinkageFromO3E();
            }

            // Only this path makes LoadSnapshot count the snapshot and call the progress callback.
            return true;
        }

        /// <summary>
        /// Runs before the parallel load and deletes each whole agent directory that contains a
        /// "migrating" file, so none of its snapshots are loaded.
        /// </summary>
        private static void DeleteObsoleteMigrationAgents(IEnumerable<IO3EDirectory> agentsDirectories)
        {
            var migrationAgentsDirectories = agentsDirectories.Where(directory => directory.ContainsFile("migrating"));
            foreach (var migrationAgentDirectory in migrationAgentsDirectories)
            {
                // The parsed GUID is used only for the log message, but a directory name that is
                // not a GUID makes it throw before the delete happens.
                var agentId = Guid.Parse((migrationAgentDirectory.Name));
                _logger.Debug("Agent '{0} has not been successfully migrated however repository contains obsolete files. They will be deleted now'", agentId);
                migrationAgentDirectory.Delete();
            }
        }

        /// <summary>
        /// Serves only as a signal from LoadSnapshotFromDirectory to LoadSnapshot to delete the
        /// epoch directory without adding it to the corrupted list.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1064:ExceptionsShouldBePublic", Justification = "This is very internal thing")]
        [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "This is very internal thing")]
        [SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "This is very internal thing")]
        // ReSharper disable once InconsistentNaming
        private class SnapshotIsMarkedForDeletionException : Exception
        {
        }
    }
}
