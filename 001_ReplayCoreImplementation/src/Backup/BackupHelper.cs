/*
 * Works with archives through a layout helper the factory makes per location: it checks that a
 * location can be written to or read from, finds each core's manifest files in the segments, and
 * builds machine, recovery point and volume image lists from them. Restore checks need manifests
 * that agree on seed-drive use and whose segment numbers have no gaps per core. The manifest in a
 * core's newest segment stands for that core's archive. For import, each machine is mapped to the
 * repository its recovery points go to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Core.Implementation.BackupStorage;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Backup
{
    /// <summary>
    /// Reads and checks archives at their locations: the manifests that each segment holds per
    /// core, the machines and recovery points in them, and whether a location can take or give
    /// an archive.
    /// </summary>
    public class BackupHelper : IBackupHelper
    {
        /// <summary>
        /// The file of a core's manifest in each segment it wrote to.
        /// </summary>
        public const string ManifestFileName = "backup.manifest";

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IDiskLayoutHelperFactory _diskLayoutHelperFactory;
        private readonly INetworkShareMapper _networkShareMapper;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IRepositoriesProvider _repositoriesProvider;

        public BackupHelper(IDiskLayoutHelperFactory diskLayoutHelperFactory, INetworkShareMapper networkShareMapper, IAgentsProvider agentsProvider, IRepositoriesProvider repositoriesProvider)
        {
            _diskLayoutHelperFactory = diskLayoutHelperFactory;
            _networkShareMapper = networkShareMapper;
            _agentsProvider = agentsProvider;
            _repositoriesProvider = repositoriesProvider;
        }

        public static string GetManifestPath(IDiskLayoutHelper layoutHelper, uint segmentNumber, Guid coreId)
        {
            // Example: segment 3 and a core id give the segment 3 folder, then the id in
            // hyphenated D form, then backup.manifest.
            return Path.Combine(layoutHelper.GetSegmentPath(segmentNumber), coreId.ToString("D"), ManifestFileName);
        }

        /// <summary>
        /// The location must be named and reachable. With requestWritePermissions a local folder
        /// is created if need be and written to once, and a network share must grant writing.
        /// </summary>
        public void VerifyBackupLocation(BackupLocation location, bool requestWritePermissions)
        {
            // && binds before ||, so this throws for a null location, or for a blank path unless
            // the location is a cloud one.
            if (location == null || string.IsNullOrWhiteSpace(location.Path) && !(location is CloudBackupLocation))
            {
                throw new ArgumentException(BackupLocalization.NotSpecifiedPathExceptionMessage);
            }

            if (location is CloudBackupLocation)
            {
                // A cloud container is checked by reaching it through its layout helper.
                _diskLayoutHelperFactory.Create(location);
                return;
            }

            var networkLocation = location as NetworkBackupLocation;
            // A location counts as network when it is typed so or when its path is recognised as a
            // network path; a plain location has no credentials, so null user name and password
            // are passed.
            if (networkLocation != null || _networkShareMapper.IsNetworkPath(location.Path))
            {
                var userName = networkLocation == null ? null : networkLocation.UserName;
                var password = networkLocation == null ? null : networkLocation.Password;
                // Cancellation passes through unchanged; any other failure is wrapped with the
                // localized message naming the path.
                try
                {
                    _networkShareMapper.AuthenticateNetworkPath(location.Path, userName, password);
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    throw new InvalidOperationException(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.CouldNotAuthenticateToNetworkLocation, location.Path), e);
                }

                // Without requestWritePermissions a share that authenticates is enough.
                if (requestWritePermissions && !_networkShareMapper.HasWritePermissions(location.Path, userName, password))
                {
                    throw new UnauthorizedAccessException(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.DriveIsReadOnlyOrNotReady, location.Path));
                }

                return;
            }

            // Local paths must be absolute, since a relative one would resolve against the
            // process's current folder.
            if (!Path.IsPathRooted(location.Path))
            {
                throw new ArgumentException(BackupLocalization.AbsolutePathIsExpected);
            }

            // For reading, the folder must already exist; nothing is created.
            if (!requestWritePermissions)
            {
                if (!Directory.Exists(location.Path))
                {
                    throw new DirectoryNotFoundException(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.ArchiveNotFound, location.Path));
                }

                return;
            }

            try
            {
                Directory.CreateDirectory(location.Path);
                // A randomly named empty file is written and deleted again, so the check proves
                // write access without leaving a file behind once the delete succeeds.
                var probe = Path.Combine(location.Path, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
            }
            catch (IOException e)
            {
                // Only IO and access errors get the read-only message; other exceptions pass as
                // they are.
                throw new IOException(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.DriveIsReadOnlyOrNotReady, location.Path), e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccessException(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.DriveIsReadOnlyOrNotReady, location.Path), e);
            }
        }

        /// <summary>
        /// The archive must have segments and manifests, be what the import expects (a seed drive
        /// or an archive), and have every segment of each core from the first to the last.
        /// </summary>
        public void VerifyRestoreLocation(BackupLocation location, bool isSeedDrive, CancellationToken cancellationToken, IList<BackupManifest> manifests = null)
        {
            // The location only needs to be readable; an archive with no segments fails before any
            // manifest is read.
            VerifyBackupLocation(location, false);
            VerifyArchiveIsNotEmpty(location);
            cancellationToken.ThrowIfCancellationRequested();

            // Manifests passed in are checked instead of reading them from the location.
            var all = manifests ?? GetBackupManifests(location);
            if (!all.Any())
            {
                throw new InvalidOperationException(BackupLocalization.ThereAreNoManifests);
            }

            // Every manifest must match the expected purpose, so one seed-drive manifest in an
            // ordinary archive fails the whole check.
            if (all.Any(m => m.IsSeedDrive != isSeedDrive))
            {
                throw new InvalidOperationException(BackupLocalization.SegmentPurposeMismatchExceptionMessage);
            }

            // Manifests without info or segment are left out of the gap check.
            foreach (var core in all.Where(m => m.Info != null && m.Segment != null).GroupBy(m => m.Info.CoreId))
            {
                var segmentIds = core.Select(m => m.Segment.Id).Distinct().OrderBy(x => x).ToList();
                for (int i = 0; i < segmentIds.Count; i++)
                {
                    // The sorted distinct ids must count up by one from the lowest. Example: ids
                    // 4, 5 and 7 pass at i=0 and i=1, then at i=2 the id 7 differs from 6, and
                    // segment 6 is reported missing.
                    if (segmentIds[i] != segmentIds[0] + i)
                    {
                        throw new InvalidOperationException(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.MissedBackupSegment, segmentIds[0] + i));
                    }
                }
            }
        }

        public void VerifyRestoreLocation(BackupLocation location, bool isSeedDrive, CancellationToken cancellationToken, BackupManifest manifest)
        {
            // A null manifest falls back to reading all manifests from the location.
            VerifyRestoreLocation(location, isSeedDrive, cancellationToken, manifest == null ? null : new List<BackupManifest> { manifest });
        }

        public void VerifyArchiveIsNotEmpty(BackupLocation location)
        {
            var layoutHelper = _diskLayoutHelperFactory.Create(location);
            if (!layoutHelper.Segments.Any())
            {
                throw new InvalidOperationException(BackupLocalization.ThereAreNoSegments);
            }
        }

        /// <summary>
        /// The manifest of the core's last segment, which describes the whole archive of the
        /// core. An empty core id takes the first core of the archive.
        /// </summary>
        public BackupManifest GetBackupManifest(BackupLocation location, Guid requestedCoreId)
        {
            return GetBackupManifestLight(_diskLayoutHelperFactory.Create(location), requestedCoreId);
        }

        public BackupManifest GetBackupManifestLight(IDiskLayoutHelper layoutHelper, Guid requestedCoreId)
        {
            // The newest segment holding the core is chosen; with an empty id, the newest segment
            // holding any core. Example: a core found in segments 1, 2 and 5 gives segment 5.
            var segment = layoutHelper.Segments
                .Where(s => s.Children.Value.Any(c => requestedCoreId == Guid.Empty || c.Id == requestedCoreId))
                .OrderByDescending(s => s.Number)
                .FirstOrDefault();
            // No segment holding the core means no manifest can be found.
            if (segment == null)
            {
                throw new InvalidOperationException(BackupLocalization.CouldNotGetBackupManifest);
            }

            return GetBackupManifestLight(layoutHelper, requestedCoreId, segment.Number);
        }

        public BackupManifest GetBackupManifestLight(IDiskLayoutHelper layoutHelper, Guid requestedCoreId, uint segmentNumber)
        {
            var coreId = requestedCoreId;
            if (coreId == Guid.Empty)
            {
                // With an empty id, the first core listed in that segment is used; a missing
                // segment or a segment without cores throws.
                var segment = layoutHelper.Segments.FirstOrDefault(s => s.Number == segmentNumber);
                var core = segment == null ? null : segment.Children.Value.FirstOrDefault();
                if (core == null)
                {
                    throw new InvalidOperationException(BackupLocalization.CouldNotFindCores);
                }

                coreId = core.Id;
            }

            var path = GetManifestPath(layoutHelper, segmentNumber, coreId);
            // A missing file throws FileNotFoundException carrying the path, before any read is
            // tried.
            if (!layoutHelper.IsFileExists(path))
            {
                throw new FileNotFoundException(BackupLocalization.CouldNotGetBackupManifest, path);
            }

            try
            {
                return layoutHelper.ReadObject<BackupManifest>(path);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                // Read failures are logged and wrapped with their message; cancellation passes
                // through.
                Logger.ErrorException(e, "Failed to read the manifest '{0}'", path);
                throw new InvalidOperationException(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.CouldNotGetBackupManifestWithError, e.Message), e);
            }
        }

        public BackupManifestCollection GetBackupManifests(BackupLocation location)
        {
            var layoutHelper = _diskLayoutHelperFactory.Create(location);
            var result = new BackupManifestCollection();
            // Every segment and every core in it is visited; a core without a manifest file there
            // is skipped, and read errors are not caught here.
            foreach (var segment in layoutHelper.Segments)
            {
                foreach (var core in segment.Children.Value)
                {
                    var path = GetManifestPath(layoutHelper, segment.Number, core.Id);
                    if (layoutHelper.IsFileExists(path))
                    {
                        result.Add(layoutHelper.ReadObject<BackupManifest>(path));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The machines of the archive, from the last manifest of each core.
        /// </summary>
        public AgentInfoSummaryCollection GetBackupAgents(BackupLocation location)
        {
            var result = new AgentInfoSummaryCollection();
            // Each core's manifest with the highest segment id is kept, a missing segment counting
            // as 0; manifests without info are dropped.
            var lastManifests = GetBackupManifests(location)
                .Where(m => m.Info != null)
                .GroupBy(m => m.Info.CoreId)
                .Select(g => g.OrderByDescending(m => m.Segment == null ? 0 : m.Segment.Id).First());

            foreach (var agent in lastManifests.SelectMany(m => m.Agents))
            {
                Guid id;
                // Agent ids that are not GUIDs are skipped, and a machine listed by several cores
                // is added once, with the name from the first manifest seen.
                if (Guid.TryParse(agent.Id, out id) && result.All(x => x.Id != id))
                {
                    result.Add(new AgentInfoSummary { Id = id, DisplayName = agent.DisplayName, AgentType = agent.AgentType });
                }
            }

            return result;
        }

        /// <summary>
        /// One entry per volume image of the archive, of one core and machine when given.
        /// </summary>
        public RecoveryPointBackupInfoCollection GetBackupRecoveryPointsInfo(BackupLocation location, Guid requestedCoreId = default(Guid), Guid agentId = default(Guid))
        {
            var layoutHelper = _diskLayoutHelperFactory.Create(location);
            var result = new RecoveryPointBackupInfoCollection();
            // An empty agent id means no machine filter.
            var agents = agentId == Guid.Empty ? null : new[] { agentId };
            foreach (var item in layoutHelper.GetItemInfos(requestedCoreId, agents))
            {
                var infoPath = layoutHelper.GetAgentEpochVolumeImageInfoPath(item.SegmentNumber, item.CoreId, item.AgentId, item.TevoGuid, item.EpochNumber);
                // Items without a volume image info file are skipped.
                if (!layoutHelper.IsFileExists(infoPath))
                {
                    continue;
                }

                var summary = layoutHelper.ReadObject<VolumeImageBackupSummary>(infoPath);
                result.Add(new RecoveryPointBackupInfo
                {
                    AgentId = item.AgentId,
                    VolumeId = item.TevoGuid,
                    EpochNumber = item.EpochNumber,
                    CreatedTimestamp = summary.UtcCreatedTimestamp
                });
            }

            return result;
        }

        /// <summary>
        /// The volume images of the archives at the locations, by machine. An image continued over
        /// several segments is one image whose paths are its pieces in segment order (their index
        /// and data files, the metadata file, the archive version of the segment).
        /// </summary>
        public IEnumerable<KeyValuePair<Guid, List<VolumeImageBackupInfo>>> LoadVolumeImageBackupInfo(IEnumerable<BackupLocation> locations)
        {
            // Results from all locations go into one dictionary keyed by machine id, so a
            // machine's images from several locations end up in one list.
            var result = new Dictionary<Guid, List<VolumeImageBackupInfo>>();
            foreach (var location in locations)
            {
                var layoutHelper = _diskLayoutHelperFactory.Create(location);
                // Images are merged per location only: the key is core, machine, volume and epoch,
                // so the same image in two locations gives two entries under that machine.
                var images = new Dictionary<Tuple<Guid, Guid, Guid, uint>, VolumeImageBackupInfo>();
                var versions = new Dictionary<Tuple<uint, Guid>, BackupVersion>();
                // Items are taken in segment order, so each image's paths follow the segment order
                // and its summary comes from its first segment.
                foreach (var item in layoutHelper.GetItemInfos(Guid.Empty, null).OrderBy(x => x.SegmentNumber))
                {
                    var infoPath = layoutHelper.GetAgentEpochVolumeImageInfoPath(item.SegmentNumber, item.CoreId, item.AgentId, item.TevoGuid, item.EpochNumber);
                    if (!layoutHelper.IsFileExists(infoPath))
                    {
                        continue;
                    }

                    var key = Tuple.Create(item.CoreId, item.AgentId, item.TevoGuid, item.EpochNumber);
                    VolumeImageBackupInfo image;
                    // The first piece seen creates the image, reads its summary and adds it to the
                    // machine's list; later pieces only add paths.
                    if (!images.TryGetValue(key, out image))
                    {
                        image = new VolumeImageBackupInfo
                        {
                            DriverVolumeId = item.TevoGuid,
                            EpochNumber = item.EpochNumber,
                            VolumeImageBackupSummary = layoutHelper.ReadObject<VolumeImageBackupSummary>(infoPath)
                        };
                        images.Add(key, image);

                        List<VolumeImageBackupInfo> agentImages;
                        if (!result.TryGetValue(item.AgentId, out agentImages))
                        {
                            agentImages = new List<VolumeImageBackupInfo>();
                            result.Add(item.AgentId, agentImages);
                        }

                        agentImages.Add(image);
                    }

                    // The version is cached per segment and core so each manifest is read once; a
                    // manifest missing there throws and ends the whole load, and a manifest
                    // without info gives the default version.
                    var versionKey = Tuple.Create(item.SegmentNumber, item.CoreId);
                    BackupVersion version;
                    if (!versions.TryGetValue(versionKey, out version))
                    {
                        var manifest = GetBackupManifestLight(layoutHelper, item.CoreId, item.SegmentNumber);
                        version = manifest.Info != null ? manifest.Info.BackupVersion : default(BackupVersion);
                        versions.Add(versionKey, version);
                    }

                    // Each piece points into the item's folder; for example epoch 12 gives a data
                    // file named 12 followed by the data file extension, the invariant culture
                    // keeping the digits plain. IsComplete is the item's IsIncomplete reversed.
                    image.VolumePaths.Add(new VolumeImageComponentPath
                    {
                        Id = item.TevoGuid,
                        CoreId = item.CoreId,
                        IncrementalIndex = item.SegmentNumber,
                        BackupVersion = version,
                        Path = Path.Combine(item.Path, DiskLayoutHelper.EpochMetadataFileName),
                        IndexPath = Path.Combine(item.Path, DiskLayoutHelper.EpochIndexFileName),
                        DataPath = Path.Combine(item.Path, item.EpochNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + DiskLayoutHelper.DataFileExtension),
                        IsComplete = !item.IsIncomplete
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Where each machine's recovery points go on import: a protected machine keeps its
        /// repository; others go to the default repository, or to the first repository of the
        /// Core when there is no default.
        /// </summary>
        public AgentRepositoryRelationshipCollection GetAgentsRepositoriesForRestore(IEnumerable<Guid> agentIds, Guid defaultRepositoryId = default(Guid))
        {
            var result = new AgentRepositoryRelationshipCollection();
            // A null list of agents gives an empty result.
            foreach (var agentId in agentIds ?? Enumerable.Empty<Guid>())
            {
                Guid repositoryId = Guid.Empty;
                IProtectedAgent agent;
                if (_agentsProvider.ProtectedAgents.TryGetValue(agentId, out agent))
                {
                    // A protected machine without storage configuration is treated like an
                    // unprotected one.
                    var storage = agent.Configuration.OfProtection.Get().StorageConfiguration;
                    repositoryId = storage == null ? Guid.Empty : storage.RepositoryId;
                }

                if (repositoryId == Guid.Empty)
                {
                    // Without a default, the first key AllProtectionRepositories yields is used,
                    // in whatever order that collection gives.
                    repositoryId = defaultRepositoryId != Guid.Empty
                        ? defaultRepositoryId
                        : _repositoriesProvider.AllProtectionRepositories.Keys.FirstOrDefault();
                }

                if (repositoryId == Guid.Empty)
                {
                    // The exception ends the whole call, so no mapping is returned for any machine
                    // once one cannot be placed.
                    throw new InvalidOperationException(BackupLocalization.CannotFindDefaultRepositoryExceptionMessage);
                }

                result.Add(new AgentRepositoryRelationship { AgentId = agentId, RepositoryId = repositoryId });
            }

            return result;
        }
    }
}
