/*
 * Works out which Exchange, SQL Server and Oracle databases on a target agent sit on the volumes a
 * rollback will overwrite, so they can be remounted, and collects warnings for the user about
 * them. BuildRemountDatabasesList drives the work: it refreshes and reads the agent's current
 * metadata, runs the three Build*RemountDatabases helpers against the target volume names, and,
 * only when that yields remount work, appends warnings about partly selected volume groups,
 * differences from the recovery point, failed verification checks and Oracle databases whose
 * volumes were not all selected. The same build helpers are rerun on the recovery point's
 * metadata, without credentials, to compare the two results. CheckFileLocatedOnVolumes is the
 * common test that decides whether a file belongs to the rollback. All helpers are static; the
 * instance only holds the four services used by the entry methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Rollback;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Exchange;
using Replay.Core.Contracts.RecoveryPoints.Components.Oracle;
using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
using Replay.Core.Contracts.Rollback;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using MailStore = Replay.Core.Contracts.RecoveryPoints.Components.Exchange.MailStore;
using VolumeName = Replay.Common.Contracts.Metadata.Storage.VolumeName;
using ExchangeServer = Replay.Common.Contracts.Rollback.ExchangeServer;
using ExchangeMailStore = Replay.Common.Contracts.Metadata.Exchange.MailStore;
using LegacyStorageGroup = Replay.Common.Contracts.Metadata.Exchange.LegacyStorageGroup;
using Database = Replay.Common.Contracts.Metadata.Sql.Database;
using InstanceCredentials = Replay.Common.Contracts.Metadata.Sql.InstanceCredentials;

namespace Replay.Core.Implementation.Rollback
{
    /// <summary>
    /// Implements IRemountDatabasesBuilder: its public methods take a rollback request and return a
    /// RemountDatabasesResponse that holds the databases to remount and the warnings to show for
    /// them.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification =
            "Algorithm implemented in this calss has to work with a lot of types and namespaces -- Agent Metadata, Volume components, recovery point, remount types")
    ]
    public class RemountDatabasesBuilder : IRemountDatabasesBuilder
    {
        /// <summary>
        /// Static and shared by all instances; used here only to log a failure to read the target
        /// agent's metadata.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Compares the databases found on the live agent with those the recovery point metadata
        /// gives for the same target volumes; one static instance serves every call.
        /// </summary>
        private static readonly IEqualityComparer<RemountDatabases> _remountDatabasesEqualityComparer =
            new RemountDatabasesEqualityComparer();

        /// <summary>
        /// Turns recovery point metadata into volume components and volume groups, which feed the
        /// partial volume group check.
        /// </summary>
        private readonly ICommonMetadataService _commonMetadataService;

        /// <summary>
        /// Asked to update the agent's metadata cache before the cached metadata is read.
        /// </summary>
        private readonly IMetadataCacheService _metadataCacheService;

        /// <summary>
        /// Used only by the overload that receives just the request and must load the recovery
        /// point itself.
        /// </summary>
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        /// <summary>
        /// Resolves the request's target agent id to the agent, whose type, display name, cached
        /// metadata and metadata credentials drive the build.
        /// </summary>
        private readonly IAgentsProvider _agentsProvider;

        /// <summary>
        /// Only stores the injected services; no work happens until BuildRemountDatabasesList is
        /// called.
        /// </summary>
        public RemountDatabasesBuilder(ICommonMetadataService commonMetadataService, IAgentsProvider agentsProvider,
            IRecoveryPointsProvider recoveryPointsProvider, IMetadataCacheService metadataCacheService)
        {
            _commonMetadataService = commonMetadataService;
            _agentsProvider = agentsProvider;
            _recoveryPointsProvider = recoveryPointsProvider;
            _metadataCacheService = metadataCacheService;
        }

        /// <summary>
        /// Loads the recovery point named in the request, passing false as the provider's second
        /// argument, and hands it to the overload that does the work.
        /// </summary>
        public RemountDatabasesResponse BuildRemountDatabasesList(RollbackJobRequest request)
        {
            var recoveryPoint = _recoveryPointsProvider.GetRecoveryPoint(request.RecoveryPointId, false);

            return BuildRemountDatabasesList(request, recoveryPoint);
        }

        /// <summary>
        /// Matches live metadata against the target volumes, then derives warnings from the
        /// recovery point. Agents of vSphere or Hyper-V server type return an empty response, and a
        /// failed metadata read returns only a warning. Otherwise the order is: metadata warnings,
        /// Exchange, SQL and Oracle matching, then, only if something must be remounted, volume
        /// group, equality, failed check and incomplete Oracle warnings.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "This mesthod still simple enough")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Need to catch any metadata exceptions to log them and display warning to the user")]
        public RemountDatabasesResponse BuildRemountDatabasesList(RollbackJobRequest request,
            IRecoveryPoint recoveryPoint)
        {
            // The target agent comes from the provider's AllKnownAgents indexer keyed by the
            // request's AgentId.
            var agent = _agentsProvider.AllKnownAgents[request.Target.AgentId];

            // Created up front so that every early return still hands back a response, possibly
            // holding no databases and no warnings.
            var makeRemountDatabasesResponse = new RemountDatabasesResponse();
            // For vSphere servers it shouldn't do anything
            if (agent.AgentType == AgentType.VsphereServer || agent.AgentType == AgentType.HyperVServer)
                return makeRemountDatabasesResponse;

            // Stays null if either call below throws; GetMetadataWarnings then turns the null into
            // the single warning that no metadata could be read.
            AgentMetadata currentMetadata = null;
            try
            {
                // The cache update is requested before the read, so the read comes after it;
                // swapping the two calls would read the cache before the update.
                _metadataCacheService.ForceAgentMetadataCacheUpdate(request.Target.AgentId, false);

                currentMetadata = agent.GetCachedMetadata(false);
            }
            catch (Exception ex)
            {
                // Any exception is logged with the agent id and swallowed, so a metadata failure
                // ends as a user warning instead of failing the whole call.
                var errorMessage = SafeFormatter.Format(CultureInfo.InvariantCulture,
                    "Cannot get metadata from agent {0}", request.Target.AgentId);
                _logger.ErrorException(ex, errorMessage);
            }

            // Added whether or not metadata was obtained; with null metadata this is the only
            // warning the response will carry.
            makeRemountDatabasesResponse.RemountDatabaseWarnings.AddRange(GetMetadataWarnings(currentMetadata,
                agent.DisplayName));

            // Without live metadata nothing can be matched to the target volumes, so the response
            // holds only the warning just added.
            if (currentMetadata == null)
                return makeRemountDatabasesResponse;

            // The first volume image's metadata stands for the whole recovery point; First throws
            // if the recovery point has no volume images.
            var recoveryPointMetadata = recoveryPoint.VolumeImages.First().Metadata;
            var recoveryPointVolumeComponents =
                _commonMetadataService.GetVolumeComponentsFromAgentMetadata(recoveryPointMetadata);
            // Volume groups as they were in the recovery point, later tested against the selected
            // target volumes.
            var recoveryPointGroups = _commonMetadataService.GetAllVolumeGroups(recoveryPointMetadata,
                recoveryPointVolumeComponents);

            // The values of the source-to-target volume map, that is the volumes the rollback
            // writes to; every database match below is made against them.
            var targetVolumeNames = request.SourceTargetVolumesMap.Values;

            // Credentials configured for this agent; they are attached to the Exchange and SQL
            // results and passed whole with each Oracle result.
            var metadataCredentials = agent.Descriptor.MetadataCredentials;

            ExchangeServer exchangeServer = null;
            // When the request asks to force-stop the Exchange server, Exchange is skipped and
            // exchangeServer stays null, so no Exchange stores are remounted and no Exchange check
            // warnings follow.
            if (!request.ForceStopExchangeServer)
            {
                exchangeServer = BuildExchangeRemountDatabases(currentMetadata, targetVolumeNames, metadataCredentials);
            }

            // SQL and Oracle are always collected; each helper returns an empty collection when
            // that server is absent or none of its databases touch the target volumes.
            var sqlInstances = BuildSqlInstancesRemountDatabases(currentMetadata, targetVolumeNames, metadataCredentials);
            var oracleInstances =
                BuildOracleInstancesRemountDatabases(currentMetadata, targetVolumeNames, metadataCredentials);

            // Results are copied into the response only when at least one kind of database was
            // found, leaving RemountDatabases as constructed otherwise.
            if (exchangeServer != null || sqlInstances.Any() || oracleInstances.Any())
            {
                makeRemountDatabasesResponse.RemountDatabases.ExchangeServer = exchangeServer;
                makeRemountDatabasesResponse.RemountDatabases.SqlInstances.AddRange(sqlInstances);
                makeRemountDatabasesResponse.RemountDatabases.OracleInstances.AddRange(oracleInstances);
            }

            // The follow-up warnings concern databases that will be remounted, so they are skipped
            // when there is no remount work.
            if (makeRemountDatabasesResponse.RemountDatabases.HasRemountWork)
            {
                makeRemountDatabasesResponse.RemountDatabaseWarnings.AddRange(
                    GetVolumeGroupWarnings(targetVolumeNames, recoveryPointGroups));

                // Warns when the databases found now on the target volumes differ from what the
                // recovery point's own metadata places on them.
                if (!AreRemountDatabasesEqual(makeRemountDatabasesResponse.RemountDatabases, recoveryPointMetadata,
                    targetVolumeNames))
                {
                    makeRemountDatabasesResponse.RemountDatabaseWarnings.Add(
                        new RemountDatabaseWarning {Message = RollbackLocalization.DatabasesNotEqualWarning});
                }

                // Verification results come from the recovery point info; the helper returns
                // nothing unless the recovery point was verified.
                makeRemountDatabasesResponse.RemountDatabaseWarnings.AddRange(
                    GetFailedCheckWarnings(makeRemountDatabasesResponse.RemountDatabases, recoveryPointMetadata,
                        recoveryPoint.GetInfo()));

                // The target volume names are copied into a List because the Oracle helper takes
                // one.
                makeRemountDatabasesResponse.RemountDatabaseWarnings.AddRange(
                    GetIncompleteOracleDatabasesWarnings(makeRemountDatabasesResponse.RemountDatabases,
                        recoveryPointMetadata, targetVolumeNames.ToList()));
            }

            return makeRemountDatabasesResponse;
        }

        /// <summary>
        /// Turns metadata errors into user warnings. Null metadata gives one general warning and
        /// returns at once; otherwise there is one warning for each Exchange error kind present,
        /// one per SQL instance with a metadata error and one per Oracle instance with a metadata
        /// error, each tagged with the instance name.
        /// </summary>
        private static IEnumerable<RemountDatabaseWarning> GetMetadataWarnings(AgentMetadata currentMetadata,
            string agentName)
        {
            var result = new Collection<RemountDatabaseWarning>();

            if (currentMetadata == null)
            {
                var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                    RollbackLocalization.CannotGetAnyMetadataWarning, agentName);
                result.Add(new RemountDatabaseWarning {Message = warning});

                return result;
            }

            // ErrorDetails marks a failure of the Exchange metadata as a whole; the next check
            // covers an error on the server's database metadata, and both warnings can appear
            // together.
            if (currentMetadata.ExchangeMetadata != null && currentMetadata.ExchangeMetadata.ErrorDetails != null)
            {
                var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                    RollbackLocalization.CannotGetExchangeMetadataWarning, agentName);
                result.Add(new RemountDatabaseWarning { Message = warning });
            }

            if (currentMetadata.ExchangeMetadata != null &&
                currentMetadata.ExchangeMetadata.ExchangeServer != null &&
                currentMetadata.ExchangeMetadata.ExchangeServer.MetadataError != null)
            {
                var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                    RollbackLocalization.CannotGetExchangeDatabaseMetadataWarning, agentName);
                result.Add(new RemountDatabaseWarning { Message = warning });
            }

            if (currentMetadata.SqlMetadata != null)
            {
                // Only instances carrying a MetadataError produce a warning; instances without one
                // are matched later by BuildSqlInstancesRemountDatabases.
                var sqlMetadataWithError =
                    currentMetadata.SqlMetadata.Instances.Where(instanceMetadata => instanceMetadata.MetadataError != null);
                foreach (var sqlInstanceMetadata in sqlMetadataWithError)
                {
                    var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                        RollbackLocalization.CannotGetSqlMetadataWarning, sqlInstanceMetadata.Name);
                    result.Add(new RemountSqlDatabaseWarning { Message = warning, SqlInstanceName = sqlInstanceMetadata.Name });
                }
            }

            if (currentMetadata.OracleMetadata != null)
            {
                // Oracle instances are nested under homes, so every instance of every home is
                // checked.
                foreach (var oracleHome in currentMetadata.OracleMetadata.Homes)
                {
                    foreach (var oracleInstance in oracleHome.Instances)
                    {
                        if (oracleInstance.MetadataError != null)
                        {
                            var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                                RollbackLocalization.CannotGetOracleMetadataWarning, oracleInstance.Name);
                            result.Add(new RemountOracleDatabaseWarning
                            {
                                Message = warning,
                                OracleInstanceName = oracleInstance.Name
                            });
                        }
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Warns for each volume group of which only some volumes are targets. The counted
        /// difference is the number of distinct group volume names not among the targets. Example:
        /// group {A, B, C} with targets {A} gives difference 2, and 0 &lt; 2 &lt; 3 raises a
        /// warning; targets {A, B, C} give 0 and no targets give 3, and neither is warned about.
        /// </summary>
        private static IEnumerable<RemountDatabaseWarning> GetVolumeGroupWarnings(
            ICollection<VolumeName> targetVolumes, IEnumerable<VolumeGroup> volumeGroups)
        {
            var result = new Collection<RemountDatabaseWarning>();

            foreach (var volumeGroup in volumeGroups)
            {
                // Group volumes are compared by name, since the targets are volume names.
                var volumeGroupVolumesNames = volumeGroup.Volumes.Select(x => x.Name).ToArray();

                // Except drops duplicates and uses VolumeName's own equality to test membership in
                // the targets.
                var difference = volumeGroupVolumesNames.Except(targetVolumes).Count();
                if ((difference > 0) && (difference < volumeGroupVolumesNames.Count()))
                {
                    var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                        RollbackLocalization.PartialVolumeGroupSelectedWarning, volumeGroup);
                    result.Add(new RemountDatabaseWarning {Message = warning});
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the remount list from the recovery point metadata for the same target volumes
        /// and compares it with the live result. When the recovery point would need no remount, the
        /// two count as equal only if the live result is null or has no remount work; otherwise the
        /// static comparer decides.
        /// </summary>
        private static bool AreRemountDatabasesEqual(RemountDatabases remountDatabases,
            AgentMetadata recoveryPointMetadata, IEnumerable<VolumeName> targetVolumeNames)
        {
            // Null credentials are passed, so the rebuilt entries carry no credentials from the
            // agent descriptor.
            var recoveryPointExchangeServer = BuildExchangeRemountDatabases(recoveryPointMetadata, targetVolumeNames,
                null);
            var recoveryPointSqlInstances = BuildSqlInstancesRemountDatabases(recoveryPointMetadata, targetVolumeNames,
                null);
            var recoveryPointOracleInstances = BuildOracleInstancesRemountDatabases(recoveryPointMetadata,
                targetVolumeNames, null);

            var hasNoRecoveryPointRemountWork = recoveryPointExchangeServer == null &&
                                                !recoveryPointSqlInstances.Any() &&
                                                !recoveryPointOracleInstances.Any();
            // This shortcut keeps an empty recovery point result from being compared field by
            // field with an empty live result.
            if (hasNoRecoveryPointRemountWork)
            {
                return (remountDatabases == null) || !remountDatabases.HasRemountWork;
            }

            // Assembled in the same shape as the live result so the comparer sees like against
            // like.
            var recoveryPointRemountDatabases = new RemountDatabases {ExchangeServer = recoveryPointExchangeServer};
            recoveryPointRemountDatabases.SqlInstances.AddRange(recoveryPointSqlInstances);
            recoveryPointRemountDatabases.OracleInstances.AddRange(recoveryPointOracleInstances);

            return _remountDatabasesEqualityComparer.Equals(remountDatabases, recoveryPointRemountDatabases);
        }

        /// <summary>
        /// Collects warnings from verification checks that the recovery point records as failed,
        /// for the databases about to be remounted. Nothing is reported unless the recovery point
        /// state carries the Verification flag; null metadata or null info also give an empty list.
        /// Exchange, SQL and Oracle warnings follow in that order.
        /// </summary>
        private static IEnumerable<RemountDatabaseWarning> GetFailedCheckWarnings(
            RemountDatabases remountDatabases, AgentMetadata recoveryPointMetadata, RecoveryPointInfo recoveryPointInfo)
        {
            var result = new Collection<RemountDatabaseWarning>();

            if ((recoveryPointMetadata == null) || (recoveryPointInfo == null) ||
                !recoveryPointInfo.State.HasFlag(RecoveryPointComponentStates.Verification))
            {
                return result;
            }

            result.AddRange(GetFailedExchangeCheckWarnings(remountDatabases, recoveryPointMetadata,
                recoveryPointInfo));
            result.AddRange(GetFailedSqlCheckWarnings(remountDatabases, recoveryPointMetadata,
                recoveryPointInfo));
            result.AddRange(GetFailedOracleCheckWarnings(remountDatabases, recoveryPointMetadata,
                recoveryPointInfo));

            return result;
        }

        /// <summary>
        /// Warns for each Oracle instance to be remounted whose log files lie on agent volumes that
        /// are not among the targets, listing those volumes by display name. Here metadata is the
        /// recovery point metadata passed by the caller, so volumes are taken from the recovery
        /// point.
        /// </summary>
        private static IEnumerable<RemountDatabaseWarning> GetIncompleteOracleDatabasesWarnings(
            RemountDatabases remountDatabases, AgentMetadata metadata, List<VolumeName> targetVolumeNames)
        {
            var result = new Collection<RemountDatabaseWarning>();

            // Volume names of the given metadata, tried in order as path prefixes of each file.
            List<VolumeName> agentVolumeNames =
                metadata.Volumes.Select(x => x.Name).ToList();

            foreach (var instanceCredentials in remountDatabases.OracleInstances)
            {
                // Only the database log files are listed for Oracle, so only they decide which
                // volumes are missing.
                var oracleDatabaseFiles = GetOracleDatabaseFiles(instanceCredentials.Instance);
                var missedVolumesList = new List<VolumeName>();
                foreach (var file in oracleDatabaseFiles)
                {
                    // The first agent volume whose string form starts the file path, ignoring
                    // case, is taken as the file's volume; files on no known volume are skipped.
                    var fileVolume = agentVolumeNames.FirstOrDefault(x => file.Item1.StartsWith(x.ToString(), StringComparison.OrdinalIgnoreCase));
                    if (fileVolume != null)
                    {
                        // Targets are matched by GuidName ignoring case, so a volume counts as
                        // selected whatever display name it is shown under.
                        if (!targetVolumeNames.Any(targetVolume => string.Equals(targetVolume.GuidName, fileVolume.GuidName, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Several files on one volume add that volume once, so the warning
                            // lists each missing volume a single time.
                            if (!missedVolumesList.Any(x => string.Equals(x.GuidName, fileVolume.GuidName, StringComparison.OrdinalIgnoreCase)))
                            {
                                missedVolumesList.Add(fileVolume);
                            }
                        }
                    }
                }

                if (missedVolumesList.Any())
                {
                    // Builds the message from the missing volumes' display names joined with
                    // commas, plus the database and instance names.
                    Func<List<VolumeName>, string> getVolumesInfo = (volumesList) =>
                    {
                        var missingVolumesList = missedVolumesList.Select(x => x.DisplayName);
                        var volumesInfo = String.Join(", ", missingVolumesList);

                        return SafeFormatter.Format(RollbackLocalization.Culture,
                            RollbackLocalization.NotAllNeededVolumesSelectedForOracleDatabaseWarning,
                            volumesInfo, instanceCredentials.Instance.Database.DatabaseName,
                            instanceCredentials.Instance.Name);
                    };

                    // One warning per instance, tagged with both the instance and database names
                    // so the UI can tie it to that database.
                    result.Add(new RemountOracleDatabaseWarning
                    {
                        Message = getVolumesInfo(missedVolumesList),
                        OracleInstanceName = instanceCredentials.Instance.Name,
                        OracleDatabaseName = instanceCredentials.Instance.Database.DatabaseName
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Reports Exchange stores whose checksum or mountability check failed in the recovery
        /// point. It needs Exchange in the live result, installed Exchange metadata without errors
        /// in the recovery point, store lists matching the version, and a recovery point verified
        /// by mount or checksum check; otherwise it returns an empty list.
        /// </summary>
        private static IEnumerable<RemountDatabaseWarning> GetFailedExchangeCheckWarnings(
            RemountDatabases remountDatabases, AgentMetadata recoveryPointMetadata, RecoveryPointInfo recoveryPointInfo)
        {
            var result = new Collection<RemountDatabaseWarning>();

            if (remountDatabases.ExchangeServer == null || recoveryPointMetadata.ExchangeMetadata == null ||
                !recoveryPointMetadata.ExchangeMetadata.IsExchangeInstalled ||
                recoveryPointMetadata.ExchangeMetadata.ErrorDetails != null)
            {
                return result;
            }

            // The version comes from the live result, while the store lists checked next come from
            // the recovery point metadata.
            var serverVersion = remountDatabases.ExchangeServer.ExchangeServerVersion;
            // Exchange 2007 keeps stores under legacy storage groups; without them in the recovery
            // point there is nothing to compare.
            if (serverVersion == ExchangeServerVersion.Exchange2007 &&
                (recoveryPointMetadata.ExchangeMetadata.ExchangeServer.LegacyStorageGroups == null))
            {
                return result;
            }

            // Exchange 2010, 2013 and 2016 keep a flat list of mail stores, which must be present
            // in the recovery point.
            if ((serverVersion == ExchangeServerVersion.Exchange2010 ||
                 serverVersion == ExchangeServerVersion.Exchange2013 ||
                 serverVersion == ExchangeServerVersion.Exchange2016) &&
                (recoveryPointMetadata.ExchangeMetadata.ExchangeServer.MailStores == null))
            {
                return result;
            }

            // Results exist only if the recovery point ran a mount or a checksum verification, so
            // without either flag no warnings are possible.
            if (!(recoveryPointInfo.State.HasFlag(RecoveryPointComponentStates.MountVerify) ||
                  recoveryPointInfo.State.HasFlag(RecoveryPointComponentStates.ChecksumVerify)))
            {
                return result;
            }

            // Versions other than the four handled here yield no check warnings.
            if (serverVersion == ExchangeServerVersion.Exchange2007)
            {
                result.AddRange(GetFailedExhchange2007Warnigns(remountDatabases, recoveryPointInfo));
            }
            else if ((serverVersion == ExchangeServerVersion.Exchange2010) ||
                     (serverVersion == ExchangeServerVersion.Exchange2013) ||
                     (serverVersion == ExchangeServerVersion.Exchange2016))
            {
                result.AddRange(GetFailedExhchange2010Warnigns(remountDatabases, recoveryPointInfo));
            }

            return result;
        }

        /// <summary>
        /// For each storage group to be remounted, finds the first recovery point storage group,
        /// over all volume groups, with the same name compared ordinally and case-sensitively and a
        /// failed check, then does the same for each of its mail stores. Each matching store may
        /// yield a checksum warning, a mountability warning or both.
        /// </summary>
        private static IEnumerable<RemountDatabaseWarning> GetFailedExhchange2007Warnigns(
            RemountDatabases remountDatabases, RecoveryPointInfo recoveryPointInfo)
        {
            var result = new Collection<RemountDatabaseWarning>();

            foreach (var exchange2007StorageGroup in remountDatabases.ExchangeServer.StorageGroups)
            {
                // Storage groups whose check passed are filtered out here, so a name match alone
                // does not bring a warning.
                var recoveryPointStorageGroup = (from volumeGroupInfo in recoveryPointInfo.VolumeGroupInfos
                    from storageGroup in volumeGroupInfo.VolumeGroupComponents.ExchangeComponents.LegacyStorageGroups
                    where (IsCheckFailed(storageGroup.CheckState) &&
                           string.CompareOrdinal(storageGroup.Name, exchange2007StorageGroup.Name) == 0)
                    select storageGroup).FirstOrDefault();

                if (recoveryPointStorageGroup != null)
                {
                    foreach (var exchange2007MailStore in exchange2007StorageGroup.MailStores)
                    {
                        var recoveryPointMailStore = (from mailStore in recoveryPointStorageGroup.MailStores
                            where (IsCheckFailed(mailStore.CheckState) &&
                                   string.CompareOrdinal(mailStore.Name, exchange2007MailStore.Name) == 0)
                            select mailStore).FirstOrDefault();

                        if (recoveryPointMailStore != null)
                        {
                            // The two flags are tested independently, so one store can yield two
                            // warnings.
                            if (recoveryPointMailStore.CheckResults.Flags.HasFlag(EseUtilCheckFlags.ChecksumFails))
                            {
                                var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                                    RollbackLocalization.ChecksumCheckFailedForDatabaseWarning,
                                    exchange2007MailStore.Name);

                                result.Add(new RemountExchangeDatabaseWarning
                                {
                                    Message = warning,
                                    MailStoreName = exchange2007MailStore.Name,
                                    StorageGroupName = exchange2007StorageGroup.Name
                                });
                            }

                            if (recoveryPointMailStore.CheckResults.Flags.HasFlag(EseUtilCheckFlags.MountabilityFails))
                            {
                                var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                                    RollbackLocalization.MountabilityCheckFailedForDatabaseWarning,
                                    exchange2007MailStore.Name);

                                // The storage group name is included so stores with equal names in
                                // different groups can be told apart.
                                result.Add(new RemountExchangeDatabaseWarning
                                {
                                    Message = warning,
                                    MailStoreName = exchange2007MailStore.Name,
                                    StorageGroupName = exchange2007StorageGroup.Name
                                });
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same as the Exchange 2007 path but over the flat mail store list: each store to be
        /// remounted is matched by ordinal name to the first recovery point store with a failed
        /// check, and its checksum and mountability flags each may yield a warning.
        /// </summary>
        private static IEnumerable<RemountDatabaseWarning> GetFailedExhchange2010Warnigns(
            RemountDatabases remountDatabases, RecoveryPointInfo recoveryPointInfo)
        {
            var result = new Collection<RemountDatabaseWarning>();

            foreach (var exchange2010MailStore in remountDatabases.ExchangeServer.MailStores)
            {
                var recoveryPointMailStore = (from volumeGroupInfo in recoveryPointInfo.VolumeGroupInfos
                    from mailStore in volumeGroupInfo.VolumeGroupComponents.ExchangeComponents.MailStores
                    where (IsCheckFailed(mailStore.CheckState) &&
                           string.CompareOrdinal(mailStore.Name, exchange2010MailStore.Name) == 0)
                    select mailStore).FirstOrDefault();

                if (recoveryPointMailStore != null)
                {
                    if (recoveryPointMailStore.CheckResults.Flags.HasFlag(EseUtilCheckFlags.ChecksumFails))
                    {
                        var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                            RollbackLocalization.ChecksumCheckFailedForDatabaseWarning, exchange2010MailStore.Name);

                        result.Add(new RemountExchangeDatabaseWarning
                        {
                            Message = warning,
                            MailStoreName = exchange2010MailStore.Name
                        });
                    }

                    if (recoveryPointMailStore.CheckResults.Flags.HasFlag(EseUtilCheckFlags.MountabilityFails))
                    {
                        var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                            RollbackLocalization.MountabilityCheckFailedForDatabaseWarning, exchange2010MailStore.Name);

                        result.Add(new RemountExchangeDatabaseWarning
                        {
                            Message = warning,
                            MailStoreName = exchange2010MailStore.Name
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reports SQL databases whose check failed in the recovery point. The instance is matched
        /// first by ordinal name among failed instances over all volume groups, then each database
        /// to be remounted by ordinal name among that instance's failed databases; each match
        /// yields one attachability warning.
        /// </summary>
        private static IEnumerable<RemountDatabaseWarning> GetFailedSqlCheckWarnings(
            RemountDatabases remountDatabases, AgentMetadata recoveryPointMetadata, RecoveryPointInfo recoveryPointInfo)
        {
            var result = new Collection<RemountDatabaseWarning>();

            // All returns true for an empty instance list, so a recovery point with SQL installed
            // but no instances also yields no warnings here.
            if ((remountDatabases.SqlInstances.Count == 0) || (recoveryPointMetadata.SqlMetadata == null) ||
                !recoveryPointMetadata.SqlMetadata.IsSqlServerInstalled ||
                recoveryPointMetadata.SqlMetadata.Instances.All(x=>x.MetadataError != null))
            {
                return result;
            }

            // Without the SQL consistency check flag the recovery point holds no SQL check results
            // to report.
            if (!recoveryPointInfo.State.HasFlag(RecoveryPointComponentStates.SqlDbConsistencyChecks))
            {
                return result;
            }

            foreach (var sqlInstance in remountDatabases.SqlInstances)
            {
                var recoveryPointSqlInstance = (from volumeGroupInfo in recoveryPointInfo.VolumeGroupInfos
                    from instance in volumeGroupInfo.VolumeGroupComponents.SqlServerComponents.Instances
                    where (IsCheckFailed(instance.CheckState) &&
                           string.CompareOrdinal(instance.Name, sqlInstance.InstanceName) == 0)
                    select instance).FirstOrDefault();

                if (recoveryPointSqlInstance != null)
                {
                    foreach (var sqlDatabase in sqlInstance.Databases)
                    {
                        var recoveryPointSqlDatabase = (from database in recoveryPointSqlInstance.Databases
                            where (IsCheckFailed(database.CheckState) &&
                                   string.CompareOrdinal(database.Name, sqlDatabase.Name) == 0)
                            select database).FirstOrDefault();

                        if (recoveryPointSqlDatabase != null)
                        {
                            // One warning per failed database, tagged with instance and database
                            // names.
                            var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                                RollbackLocalization.AttachabilityCheckFailedForDatabaseWarning, sqlDatabase.Name,
                                sqlInstance.InstanceName);

                            result.Add(new RemountSqlDatabaseWarning
                            {
                                Message = warning,
                                SqlInstanceName = sqlInstance.InstanceName,
                                SqlDatabaseName = sqlDatabase.Name
                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reports Oracle instances whose database check failed in the recovery point: the first
        /// failed database over all volume groups whose InstanceName ordinally equals the instance
        /// name yields one integrity warning for that instance.
        /// </summary>
        private static IEnumerable<RemountDatabaseWarning> GetFailedOracleCheckWarnings(
            RemountDatabases remountDatabases, AgentMetadata recoveryPointMetadata, RecoveryPointInfo recoveryPointInfo)
        {
            var result = new Collection<RemountDatabaseWarning>();

            // The nested All is true when every home has no usable instance, including when there
            // are no homes or no instances, and then nothing is reported.
            if ((remountDatabases.OracleInstances.Count == 0) || (recoveryPointMetadata.OracleMetadata == null) ||
                !recoveryPointMetadata.OracleMetadata.IsOracleServerInstalled ||
                recoveryPointMetadata.OracleMetadata.Homes.All(
                    home => home.Instances.All(instance => instance.MetadataError != null)))
            {
                return result;
            }

            // Without the Oracle consistency check flag the recovery point holds no Oracle check
            // results to report.
            if (!recoveryPointInfo.State.HasFlag(RecoveryPointComponentStates.OracleConsistencyChecks))
            {
                return result;
            }

            foreach (var oracleInstance in remountDatabases.OracleInstances)
            {
                var recoveryPointOracleDatabase = (from volumeGroupInfo in recoveryPointInfo.VolumeGroupInfos
                    from database in volumeGroupInfo.VolumeGroupComponents.OracleComponents.Databases
                    where (IsCheckFailed(database.CheckState) &&
                           string.CompareOrdinal(database.InstanceName, oracleInstance.Instance.Name) == 0)
                    select database).FirstOrDefault();

                if (recoveryPointOracleDatabase != null)
                {
                    // The message names the database recorded in the recovery point, while
                    // OracleDatabaseName below comes from the live instance.
                    var warning = SafeFormatter.Format(RollbackLocalization.Culture,
                        RollbackLocalization.IntegrityCheckFailedForOracleDatabaseWarning,
                        recoveryPointOracleDatabase.DatabaseName, oracleInstance.Instance.Name);

                    result.Add(new RemountOracleDatabaseWarning
                    {
                        Message = warning,
                        OracleInstanceName = oracleInstance.Instance.Name,
                        OracleDatabaseName = oracleInstance.Instance.Database.DatabaseName
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// A component counts as failed when its check state carries the Verification flag; every
        /// failed check lookup above relies on this single test.
        /// </summary>
        private static bool IsCheckFailed(RecoveryPointComponentStates state)
        {
            return state.HasFlag(RecoveryPointComponentStates.Verification);
        }

        /// <summary>
        /// Builds the Exchange part of the remount list from the given metadata, or null when
        /// Exchange is absent, not installed, reported errors or has no server entry. Legacy
        /// storage groups are used when present, otherwise the flat mail store list, and only
        /// stores touching the target volumes are kept. Credentials prefer Exchange-specific ones,
        /// then the defaults.
        /// </summary>
        private static ExchangeServer BuildExchangeRemountDatabases(AgentMetadata metadata,
            IEnumerable<VolumeName> targetVolumeNames, MetadataCredentials metadataCredentials)
        {
            var exchangeMetadata = metadata.ExchangeMetadata;

            if ((exchangeMetadata == null) || !exchangeMetadata.IsExchangeInstalled ||
                (exchangeMetadata.ErrorDetails != null) || (exchangeMetadata.ExchangeServer == null))
            {
                return null;
            }

            // A server object is returned even if no store lies on the targets, so the caller's
            // null check treats Exchange as present whenever its metadata is usable.
            var exchangeServer = new ExchangeServer(exchangeMetadata.ExchangeServer.Version);

            // Legacy storage groups take precedence; the flat mail store list is only read when
            // there are none.
            if ((exchangeMetadata.ExchangeServer.LegacyStorageGroups != null) &&
                exchangeMetadata.ExchangeServer.LegacyStorageGroups.Any())
            {
                var storageGroups = GetExchange2007StorageGroups(exchangeMetadata.ExchangeServer.LegacyStorageGroups,
                    targetVolumeNames, metadata.Volumes.Select(x => x.Name));
                if ((storageGroups != null) && storageGroups.Any())
                {
                    exchangeServer.StorageGroups.AddRange(storageGroups);
                }
            }
            else if ((exchangeMetadata.ExchangeServer.MailStores != null) &&
                     exchangeMetadata.ExchangeServer.MailStores.Any())
            {
                var mailStores = GetExchange2010MailStores(exchangeMetadata.ExchangeServer.MailStores, targetVolumeNames,
                    metadata.Volumes.Select(x => x.Name));
                if ((mailStores != null) && mailStores.Any())
                {
                    exchangeServer.MailStores.AddRange(mailStores);
                }
            }

            // With null credentials, as in the recovery point comparison, the server is returned
            // without credentials.
            if ((exchangeServer != null) && (metadataCredentials != null))
            {
                if (metadataCredentials.ExchangeCredentials != null)
                {
                    exchangeServer.Credentials = metadataCredentials.ExchangeCredentials;
                }
                else if (metadataCredentials.DefaultCredentials != null)
                {
                    exchangeServer.Credentials = metadataCredentials.DefaultCredentials;
                }
            }

            return exchangeServer;
        }

        /// <summary>
        /// Copies each storage group with the mail stores that belong to the rollback. If the
        /// group's log files lie on a target volume every store is taken, since they share those
        /// logs; otherwise only stores whose database file lies on a target volume are taken.
        /// Groups left with no stores are dropped.
        /// </summary>
        private static ICollection<Exchange2007StorageGroup> GetExchange2007StorageGroups(
            IEnumerable<LegacyStorageGroup> legacyStorageGroups, IEnumerable<VolumeName> targetVolumeNames,
            IEnumerable<VolumeName> allAgentVolumes)
        {
            var result = new Collection<Exchange2007StorageGroup>();

            foreach (var storageGroup in legacyStorageGroups)
            {
                var exchange2007StorageGroup = new Exchange2007StorageGroup
                {
                    Name = storageGroup.Name,
                    LogFilePath = storageGroup.LogFilePath,
                    LogVolume = storageGroup.LogVolume,
                    SystemPath = storageGroup.SystemPath,
                    SystemVolume = storageGroup.SystemVolume
                };

                if (CheckFileLocatedOnVolumes(storageGroup.LogVolume, storageGroup.LogFilePath, targetVolumeNames,
                    allAgentVolumes))
                {
                    foreach (var mailStore in storageGroup.MailStores)
                    {
                        exchange2007StorageGroup.MailStores.Add(new Exchange2007MailStore
                        {
                            Name = mailStore.Name,
                            ExchangeDatabasePath = mailStore.ExchangeDatabasePath,
                            ExchangeDatabaseVolume = mailStore.ExchangeDatabaseVolume,
                            DistinguishedName = mailStore.DistinguishedName,
                            IsPublicFolder = mailStore.MailStoreType == MailStoreType.Public
                        });
                    }
                }
                else
                {
                    foreach (var mailStore in storageGroup.MailStores)
                    {
                        if (CheckFileLocatedOnVolumes(mailStore.ExchangeDatabaseVolume, mailStore.ExchangeDatabasePath,
                            targetVolumeNames, allAgentVolumes))
                        {
                            exchange2007StorageGroup.MailStores.Add(new Exchange2007MailStore
                            {
                                Name = mailStore.Name,
                                ExchangeDatabasePath = mailStore.ExchangeDatabasePath,
                                ExchangeDatabaseVolume = mailStore.ExchangeDatabaseVolume,
                                DistinguishedName = mailStore.DistinguishedName,
                                IsPublicFolder = mailStore.MailStoreType == MailStoreType.Public
                            });
                        }
                    }
                }

                // A group whose log and store files all lie off the targets ends up empty and is
                // left out of the result.
                if (exchange2007StorageGroup.MailStores.Count > 0)
                {
                    result.Add(exchange2007StorageGroup);
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps each mail store whose database file or log files lie on a target volume, copying
        /// its paths, volumes and distinguished name and marking public folder stores.
        /// </summary>
        private static IEnumerable<Exchange2010MailStore> GetExchange2010MailStores(
            IEnumerable<ExchangeMailStore> mailStores, IEnumerable<VolumeName> targetVolumeNames,
            IEnumerable<VolumeName> allAgentVolumes)
        {
            var result = new Collection<Exchange2010MailStore>();

            foreach (var mailStore in mailStores)
            {
                // Either location is enough; a store with only its logs on a target volume is
                // still remounted.
                if (CheckFileLocatedOnVolumes(mailStore.ExchangeDatabaseVolume, mailStore.ExchangeDatabasePath,
                        targetVolumeNames, allAgentVolumes) ||
                    CheckFileLocatedOnVolumes(mailStore.LogVolume, mailStore.LogFilePath, targetVolumeNames,
                        allAgentVolumes))
                {
                    result.Add(new Exchange2010MailStore
                    {
                        Name = mailStore.Name,
                        ExchangeDatabasePath = mailStore.ExchangeDatabasePath,
                        ExchangeDatabaseVolume = mailStore.ExchangeDatabaseVolume,
                        LogFilePath = mailStore.LogFilePath,
                        LogVolume = mailStore.LogVolume,
                        SystemPath = mailStore.SystemPath,
                        SystemVolume = mailStore.SystemVolume,
                        DistinguishedName = mailStore.DistinguishedName,
                        IsPublicFolder = mailStore.MailStoreType == MailStoreType.Public
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one SqlInstance per SQL instance without a metadata error that has at least one
        /// database with a file on a target volume. Each such database is copied with all its file
        /// paths. Credentials are taken from an instance-specific entry matched by exact ordinal
        /// name, else from the agent's default credentials; null credentials leave them unset.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "As designed")]
        private static ICollection<SqlInstance> BuildSqlInstancesRemountDatabases(AgentMetadata metadata,
            IEnumerable<VolumeName> targetVolumeNames, MetadataCredentials metadataCredentials)
        {
            var result = new SqlInstancesCollection();

            var sqlMetadata = metadata.SqlMetadata;
            if ((sqlMetadata == null) || !sqlMetadata.IsSqlServerInstalled)
            {
                return result;
            }

            // Instances with a metadata error are left out here; GetMetadataWarnings already warns
            // about them.
            var instances = sqlMetadata.Instances.Where(x => x.MetadataError == null);
            foreach (var instance in instances)
            {
                // A null IsCluster counts as not clustered.
                var sqlInstance = new SqlInstance
                {
                    InstanceName = instance.Name,
                    IsClustered = instance.IsCluster.HasValue && instance.IsCluster.Value
                };

                foreach (var database in instance.Databases)
                {
                    var sqlDatabaseFiles = GetSqlDatabaseFiles(database);
                    // One log or data file on a target volume is enough to include the database.
                    if (sqlDatabaseFiles.Any(databaseFile => CheckFileLocatedOnVolumes(databaseFile.Item2,
                        databaseFile.Item1, targetVolumeNames, metadata.Volumes.Select(x => x.Name))))
                    {
                        var sqlDatabase = new SqlDatabase {Name = database.Name, IsOnline = database.IsOnline, IsSystemDatabase = database.IsSystemDatabase};

                        // Every file path of the database is kept, including files on volumes
                        // outside the targets.
                        sqlDatabase.Files.AddRange(sqlDatabaseFiles.Select(x => x.Item1));
                        sqlInstance.Databases.Add(sqlDatabase);
                    }
                }

                // Instances with no affected database are not added and get no credentials.
                if (sqlInstance.Databases.Count > 0)
                {
                    if (metadataCredentials != null)
                    {
                        // first try to find authentication information at specific credentials else use global process credentials.
                        InstanceCredentials credentials = null;

                        if (metadataCredentials.SqlCredentials != null)
                        {
                            // Instance names must match exactly, including case, to pick
                            // instance-specific credentials.
                            credentials = metadataCredentials.SqlCredentials.InstancesCredentials.
                                FirstOrDefault(x => string.CompareOrdinal(x.InstanceName, sqlInstance.InstanceName) == 0);
                        }

                        if (credentials != null)
                        {
                            sqlInstance.Credentials = credentials;
                        }
                        else if (metadataCredentials.DefaultCredentials != null)
                        {
                            // Default credentials are copied field by field into the instance's
                            // existing Credentials object, and Windows authentication is switched
                            // on for them.
                            sqlInstance.Credentials.UserName = metadataCredentials.DefaultCredentials.UserName;
                            sqlInstance.Credentials.Password = metadataCredentials.DefaultCredentials.Password;
                            sqlInstance.Credentials.PasswordDecrypted = metadataCredentials.DefaultCredentials.PasswordDecrypted;
                            sqlInstance.Credentials.UseWindowsAuthentication = true;
                        }
                    }

                    result.Add(sqlInstance);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one entry per Oracle instance without a metadata error that has a log file on a
        /// target volume. Instances are gathered from all homes; each entry carries the instance,
        /// the whole metadata credentials object, which may be null, and the name of the home
        /// holding that instance.
        /// </summary>
        private static OracleInstanceMetadataCredentialsCollection BuildOracleInstancesRemountDatabases(
            AgentMetadata metadata, IEnumerable<VolumeName> targetVolumeNames, MetadataCredentials metadataCredentials)
        {
            var result = new OracleInstanceMetadataCredentialsCollection();

            var oracleMetadata = metadata.OracleMetadata;
            if ((oracleMetadata == null) || !oracleMetadata.IsOracleServerInstalled)
            {
                return result;
            }

            // Flattens every home's instances into a single collection before filtering out those
            // with metadata errors.
            var oracleInstances = new OracleInstanceCollection();
            oracleInstances.AddRange(oracleMetadata.Homes.SelectMany(home => home.Instances));
            var instances = oracleInstances.Where(instance => instance.MetadataError == null);
            foreach (var instance in instances)
            {
                // SingleOrDefault requires that at most one home holds an instance of this name,
                // ignoring case, and throws otherwise; a null home leaves OracleHomeName null.
                var oracleHome = oracleMetadata.Homes.SingleOrDefault(home => home.Instances.Any(x => string.Equals(x.Name, instance.Name, StringComparison.OrdinalIgnoreCase)));

                var oracleDatabaseFiles = GetOracleDatabaseFiles(instance);
                // Oracle files are only the database log files, so only their locations decide
                // whether the instance is included.
                if (oracleDatabaseFiles.Any(databaseFile => CheckFileLocatedOnVolumes(databaseFile.Item2,
                    databaseFile.Item1, targetVolumeNames, metadata.Volumes.Select(x => x.Name))))
                {
                    var oracleInstanceMetadataCredentials = new OracleInstanceMetadataCredentials
                    {
                        Instance = instance,
                        MetadataCredentials = metadataCredentials,
                        OracleHomeName = oracleHome?.Name
                    };
                    result.Add(oracleInstanceMetadataCredentials);
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the database's files as path and volume pairs: log files first, then the data
        /// files of every file group.
        /// </summary>
        private static ICollection<Tuple<string, VolumeName>> GetSqlDatabaseFiles(Database database)
        {
            var result = new Collection<Tuple<string, VolumeName>>();

            result.AddRange(database.LogFiles.Select(x => new Tuple<string, VolumeName>(x.Path, x.PathVolume)));
            result.AddRange(
                database.FileGroups.SelectMany(x => x.DataFiles).Select(y => new Tuple<string, VolumeName>(y.Path, y.PathVolume)));

            return result;
        }

        /// <summary>
        /// Lists only the instance database's log files as path and volume pairs; data files are
        /// not included.
        /// </summary>
        private static ICollection<Tuple<string, VolumeName>> GetOracleDatabaseFiles(OracleInstance instance)
        {
            var result = new Collection<Tuple<string, VolumeName>>();

            result.AddRange(
                instance.Database.LogFiles.Select(x => new Tuple<string, VolumeName>(x.Path, x.PathVolume)));

            return result;
        }

        /// <summary>
        /// Decides whether a file lies on one of the target volumes. With a recorded volume the
        /// test is a direct == match against the targets. With none, every agent volume whose
        /// string form starts the path, ignoring case, is a candidate, and any candidate among the
        /// targets counts. Example: a path that starts with the text of volume V2, with targets
        /// {V2}, gives candidates [V2] and returns true.
        /// </summary>
        private static bool CheckFileLocatedOnVolumes(VolumeName volumeName, string filePath,
            IEnumerable<VolumeName> targetVolumeNames, IEnumerable<VolumeName> allVolumes)
        {
            // IsNullOrEmpty here is the VolumeName extension; an empty recorded volume sends the
            // test to path prefix matching.
            if (volumeName.IsNullOrEmpty())
            {
                var fileVolumes = allVolumes.Where(x => filePath.StartsWith(x.ToString(), StringComparison.OrdinalIgnoreCase)).ToArray();
                if (!fileVolumes.Any())
                {
                    // A path that starts with no known volume is treated as not on the targets.
                    return false;
                }

                // Intersect uses VolumeName's own equality; more than one candidate can match when
                // one volume's string form starts another's.
                return targetVolumeNames.Intersect(fileVolumes).Any();
            }

            // The operator == here is whatever VolumeName defines.
            return targetVolumeNames.Any(x => x == volumeName);
        }
    }
}
