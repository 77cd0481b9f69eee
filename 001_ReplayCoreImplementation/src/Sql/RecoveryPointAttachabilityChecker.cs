/*
 * Runs an attachability check on the SQL Server databases found in a recovery point's volume
 * images, and reports progress and failures through events. Callers must lock the images first.
 * DoRecoveryPointAttachabilityCheck then reads and caches the images' SQL instances grouped by
 * volume group, drops instances whose version no configured instance can host, and maps each
 * backup version to a configured target version. It polls one attach session per group every
 * second, raising events only when a polled instance or database state changes. At the end it
 * writes the results into every image header and collects errors for GetErrors; Dispose releases
 * the locks and the job helper.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;

using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
using Replay.Core.Contracts.Sql;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Core.Implementation.Events;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint;
using Replay.Logging;
using Replay.Localization.Base.Contracts;
using Database = Replay.Core.Contracts.RecoveryPoints.Components.Sql.Database;
using Instance = Replay.Core.Contracts.RecoveryPoints.Components.Sql.Instance;
using MetadataDatabase = Replay.Common.Contracts.Metadata.Sql.Database;
using MetadataInstance = Replay.Common.Contracts.Metadata.Sql.Instance;

namespace Replay.Core.Implementation.Sql
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Not a time for refactoring this class.")]
    public class RecoveryPointAttachabilityChecker : IRecoveryPointAttachabilityChecker, IDisposable
    {
        /// <summary>
        /// Logging facility.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Pause in milliseconds between status polls in CheckDatabases. The sleep also runs once
        /// after the final status arrives, so each group takes at least one second.
        /// </summary>
        public const Int32 UpdateAttachabilityStatusInterval = 1000;

        /// <summary>
        /// Errors gathered during a run: the catch-all of DoRecoveryPointAttachabilityCheck, every
        /// instance failure, and any database failure raised while no DatabaseCheckFailed handler
        /// is attached. GetErrors returns this collection as it is.
        /// </summary>
        private readonly ICollection<Exception> _exceptions = new Collection<Exception>();
        /// <summary>
        /// Last state seen, keyed both by instance name and by the full database name from
        /// AttachabilityHelper.GetFullDbName; both kinds of key share this dictionary. The
        /// IsChanged overloads fill it, and NotifyAttachabilityCheckFailed reads it to find what
        /// never finished.
        /// </summary>
        private readonly Dictionary<String, AttachabilityCheckState> _lastKnownCheckState = new Dictionary<String, AttachabilityCheckState>();

        private readonly IAttachabilityExecutorFactory _attachabilityExecutorFactory;

        private readonly IEventGenerator _eventGenerator;

        private readonly IRecoveryPoint _recoveryPoint;

        private readonly AttachabilitySettings _attachabilitySettings;

        /// <summary>
        /// Created from the factory in the constructor and handed to every attach session. It is
        /// disposed and nulled only by an explicit Dispose.
        /// </summary>
        private ICheckJobHelper _checkJobHelper;

        /// <summary>
        /// Lazy cache built by GetInstancesConfiguredForAttachability, with one entry per version
        /// whose instance name is set in the settings.
        /// </summary>
        private IDictionary<SqlServerVersion, InstanceCredentials> _instancesConfiguredForAttachability;

        /// <summary>
        /// Volume Images with grouped Sql Instances.
        /// </summary>
        private ICollection<IGrouping<String, VolumeImageAttachabilityInfo>> _groupedVolumeImages;

        /// <summary>
        /// Lazy cache of instances with databases reported as online corrupted in the first image's
        /// metadata. It is never null once filled.
        /// </summary>
        private IEnumerable<MetadataInstance> _invalidDatabases;

        /// <summary>
        /// Starts empty so that CheckImagesLocks throws until LockImages replaces it.
        /// </summary>
        private IEnumerable<IVolumeImageLock> _volumeImageLocks = new Collection<IVolumeImageLock>();
        /// <summary>
        /// Holds the enum's initial value until the first run. It is set to InProgress at the start
        /// of a run and to Finished in its finally block, and GetErrors switches on it.
        /// </summary>
        private AttachabilityCheckState _checkState;

        private bool _disposed;
        private String _phase;

        public RecoveryPointAttachabilityChecker(
            ICheckJobHelperFactory checkJobHelperFactory,
            IEventGenerator eventGenerator,
            IAttachabilityExecutorFactory attachabilityExecutorFactory,
            IRecoveryPoint recoveryPoint,
            AttachabilitySettings attachabilitySettings,
            Guid jobId)
        {
            // The helper's selector ignores its argument and always yields the job id as a string.
            _checkJobHelper = checkJobHelperFactory.Create(x => jobId.ToString());
            _attachabilityExecutorFactory = attachabilityExecutorFactory;
            _eventGenerator = eventGenerator;
            _recoveryPoint = recoveryPoint;
            _attachabilitySettings = attachabilitySettings;
        }

        /// <summary>
        /// Finalizer path: it releases the image locks but leaves the job helper alone, because
        /// disposing is false.
        /// </summary>
        ~RecoveryPointAttachabilityChecker()
        {
            Dispose(false);
        }

        public event EventHandler PhaseChanged;

        public event EventHandler<AttachabilityCheckEventArgs> InstanceCheckFailed;

        public event EventHandler<AttachabilityCheckEventArgs> DatabaseCheckStarted;

        public event EventHandler<AttachabilityCheckEventArgs> DatabaseCheckSucceeded;

        public event EventHandler<AttachabilityCheckEventArgs> DatabaseCheckFailed;

        public event EventHandler<AttachabilityCheckEventArgs> DatabaseFileIsMissed;
        
        public String Phase
        {
            get
            {
                return _phase;
            }
            // Every assignment raises PhaseChanged, even when the text is unchanged. The handler
            // is copied to a local so that an unsubscribe between the null test and the call
            // cannot leave it null.
            private set
            {
                _phase = value;
                var handler = PhaseChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Once resources are released explicitly, the finalizer no longer needs to run.
            GC.SuppressFinalize(this);
        }

        public void LockImages()
        {
            // Takes locks for all purposes. It must be called before
            // DoRecoveryPointAttachabilityCheck or GetDatabasesForAttachability, since both call
            // CheckImagesLocks.
            _volumeImageLocks = _recoveryPoint.LockImages(VolumeImageLockPurposeFlags.All);
        }

        public void UnlockImages()
        {
            // Does the same lock release as Dispose, but without disposing the job helper or
            // marking the object disposed.
            ReleaseLocks();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shouldn't throw, just accommodate exceptions in internal collection")]
        public void DoRecoveryPointAttachabilityCheck(CancellationToken cancellationToken)
        {
            // Set before the lock check, so GetErrors rejects calls from here until the finally
            // block marks the run Finished.
            _checkState = AttachabilityCheckState.InProgress;

            // This call sits outside the try, so a missing lock throws straight to the caller
            // instead of being recorded in _exceptions.
            CheckImagesLocks();

            // Stays null if reading the image headers throws; SaveAttachabilityResults and
            // NotifyAttachabilityCheckFailed both return early on null.
            ICollection<IGrouping<String, VolumeImageAttachabilityInfo>> groupsForAttachCheck = null;
            try
            {
                groupsForAttachCheck = GetGroupedVolumeImages();
                // With agent-side attachability enabled, every instance is kept whatever its
                // version. Otherwise, instances whose version no configured instance is compatible
                // with are reported and then removed from the groups.
                if (!_attachabilitySettings.IsAgentSideAttachabilityEnabled)
                {
                    // ToList materializes the lazy query once, so the compatibility test is not
                    // repeated by Any and the loop.
                    List<SqlServerVersion> notConfiguredVersions = GetNotConfiguredVersions(groupsForAttachCheck).ToList();
                    // log not configured versions
                    if (notConfiguredVersions.Any())
                    {
                        foreach (SqlServerVersion version in notConfiguredVersions)
                        {
                            //get instances that are not configured and skip them for attachability check 
                            IEnumerable<Instance> instancesConfigureForBackup =
                                groupsForAttachCheck.SelectMany(group =>
                                    group.SelectMany(imageInfo =>
                                        imageInfo.SqlInstances.Where(x => x.Version == version)));
                            // Each instance of an unusable version gets one instance failure event
                            // and an entry in _exceptions. Its databases get no per-database
                            // events, because the filter below removes them before the aborted-run
                            // report could see them.
                            foreach (Instance instance in instancesConfigureForBackup)
                            {
                                String failureReason = SafeFormatter.Format(
                                    SqlLocalization.Culture,
                                    SqlLocalization.ThereIsNoConfiguredSQLServerInstanceOnCoreSuitableForAttachabilityCheckingDatabasesOfInstance,
                                    instance.Name);
                                OnInstanceCheckFailed(instance.Name, failureReason);
                            }
                        }
                        //delete this instances from files for attachability
                        groupsForAttachCheck = FilterNonconfiguredInstances(
                            groupsForAttachCheck,
                            notConfiguredVersions)
                            .ToList();
                    }
                }
                // Maps each configured target version to the backup versions it will check.
                // Example: if backups hold Sql2008 and Sql2014, only Sql2016 is configured, and
                // the successor chain from both reaches Sql2016, the map is Sql2016 -> [Sql2008,
                // Sql2014]. A version whose chain reaches Undefined first gets no entry.
                IDictionary<SqlServerVersion, IEnumerable<SqlServerVersion>> versionsMap =
                    GetVersionsCheckMap(groupsForAttachCheck.SelectMany(
                        x => x.SelectMany(
                            y => y.SqlInstances.Select(z => z.Version)))
                        .Distinct(),
                        GetInstancesConfiguredForAttachability().Keys);
                // Groups run one after another, each in its own attach session. A throw from any
                // group ends the loop, and the catch then reports the unchecked instances and
                // databases.
                foreach (IGrouping<String, VolumeImageAttachabilityInfo> groupForAttachCheck in groupsForAttachCheck)
                {
                    // Files with DBs within one image file can be stored on different volumes, so we need to group files, based on Volume number - should use images with the same volume number
                    CheckDatabases(cancellationToken, groupForAttachCheck, versionsMap);

                }
                // Databases that metadata reports as corrupted or offline are reported only after
                // every group has finished.
                CheckInvalidDatabases();
            }
            catch (Exception ex)
            {
                // The failure is recorded once here. Then every instance and every unfinished
                // database in the current groups gets its own failure event.
                _exceptions.Add(ex);
                NotifyAttachabilityCheckFailed(groupsForAttachCheck, ex);
            }
            finally
            {
                // Runs on success and failure alike, so any database states already set are
                // written to the headers. It returns at once if grouping never succeeded.
                SaveAttachabilityResults(groupsForAttachCheck);
                _checkState = AttachabilityCheckState.Finished;
            }
        }

        public IDictionary<String, IEnumerable<String>> GetDatabasesForAttachability()
        {
            CheckImagesLocks();

            // Reuses the cached grouping, so after a check it reflects the merged instances, which
            // all sit on the first image of each group.
            ICollection<IGrouping<String, VolumeImageAttachabilityInfo>> groups = GetGroupedVolumeImages();
            // Instances holding only system databases are dropped. An instance name that appears
            // in several groups is combined below by GroupBy.
            IEnumerable<Instance> sqlInstances = groups.SelectMany(x => x.SelectMany(y => y.SqlInstances)).Where(x => !x.HasSystemDatabasesOnly);
            var dbsByInstance = new Dictionary<String, ICollection<String>>();
            foreach (var grouping in sqlInstances.GroupBy(x => x.Name))
            {
                dbsByInstance[grouping.Key] = new Collection<String>();
                // Databases flagged by IsSecondaryRoleDatabase, IsReportServiceDatabase or
                // IsPolyBaseDatabase are left out of the listing.
                dbsByInstance[grouping.Key].AddRange(grouping.SelectMany(x =>
                    x.NonSystemDatabases().Where(d => !d.IsSecondaryRoleDatabase() && !d.IsReportServiceDatabase() && !d.IsPolyBaseDatabase(x))
                    .Select(z => z.Name)));
            }
            // Appends the databases that metadata reports as corrupted or offline. A name already
            // listed for that instance appears twice, because Collection keeps duplicates.
            AddInvalidDatabases(dbsByInstance);
            // Copies into a new dictionary only to change the value type to IEnumerable<String>.
            IDictionary<String, IEnumerable<String>> result = dbsByInstance.ToDictionary(x => x.Key, x => x.Value.AsEnumerable());
            return result;
        }

        /// <summary>
        /// Gets the errors on that were happened on Attachability check.
        /// </summary>
        /// <returns>List of errors.</returns>
        /// <exception cref="System.InvalidOperationException">Can't get error result if attachability check is running or did not run.</exception>
        public IEnumerable<Exception> GetErrors()
        {
            // Only a finished run yields errors. InProgress throws, and so does any other state,
            // including the one before the first run.
            switch (_checkState)
            {
                case AttachabilityCheckState.InProgress:
                    throw new InvalidOperationException(SqlLocalization.CannotGetAttachabilityCheckErrorResultAttachabilityCheckIsInProgress);
                case AttachabilityCheckState.Finished:
                    return _exceptions;
                default:
                    throw new InvalidOperationException(SqlLocalization.CannotGetAttachabilityCheckErrorResultAttachabilityCheckHadnotBeenRanYet);
            }
        }

        /// <summary>
        /// Moves all instances of a volume group onto its first image, combining same-named
        /// instances into one. Example: if image A holds instance X with db1 and image B holds X
        /// with db2, A ends with one X holding db1 and db2, and B holds no instance.
        /// </summary>
        private static void MergeSqlInstancesWithinVolumeGroups(IEnumerable<IGrouping<String, VolumeImageAttachabilityInfo>> groupedVolumeImages)
        {
            foreach (var volumeGroup in groupedVolumeImages)
            {
                var sqlInstancesByName = volumeGroup.SelectMany(vg => vg.SqlInstances).GroupBy(instance => instance.Name);
                var mergedSqlInstances = new InstancesCollection();
                foreach (var instanceGroup in sqlInstancesByName)
                {
                    var allDatabases = instanceGroup.SelectMany(instance => instance.Databases);
                    var mergedSqlInstance = DataContractCloning.Clone(instanceGroup.First()); // clone to keep the original unchanged
                    // The clone's database list is emptied and refilled with the databases of
                    // every same-named instance, in image order.
                    mergedSqlInstance.Databases.Clear();
                    mergedSqlInstance.Databases.AddRange(allDatabases);
                    mergedSqlInstances.Add(mergedSqlInstance);
                }
                // The lazy queries above were fully enumerated by the loop, so clearing every
                // image's list here does not empty the merged result. The first image then gets
                // that result, which keeps each instance name unique within the group; the Single
                // lookup in CheckDatabases relies on this.
                volumeGroup.ForEach(volume => volume.SqlInstances.Clear());
                volumeGroup.First().SqlInstances = mergedSqlInstances;
            }
        }

        /// <summary>
        /// Mounts and checks one volume group through a new attach session. It polls the status
        /// until the session leaves InProgress and turns each polled status into events and
        /// database check results.
        /// </summary>
        private void CheckDatabases(
            CancellationToken cancellationToken,
            IGrouping<String, VolumeImageAttachabilityInfo> groupForAttachCheck,
            IDictionary<SqlServerVersion, IEnumerable<SqlServerVersion>> versionsMap)
        {
            Phase = SafeFormatter.Format(
                SqlLocalization.Culture,
                SqlLocalization.MountingVolumesFromGroup,
                groupForAttachCheck.Key);

            // The session gets the lazily built credentials map. It is disposed when polling ends,
            // including when an exception leaves the loop.
            using (var attachSession =
                _attachabilityExecutorFactory.Create(_checkJobHelper,
                                    _recoveryPoint,
                                    GetInstancesConfiguredForAttachability(),
                                    _attachabilitySettings))
            {
                // The group's images are passed as an array together with the version map. The
                // token goes only to the session; the polling loop itself does not read it.
                attachSession.StartAttachabilityCheck(groupForAttachCheck.ToArray(),
                                                    versionsMap,
                                                    cancellationToken);

                Boolean inProgress = true;
                while (inProgress)
                {
                    AttachabilityCheckStatus status = attachSession.GetAttachabilityCheckStatus();

                    // The status that ends the loop is still processed below, so final transitions
                    // still reach the events.
                    inProgress = status.State == AttachabilityCheckState.InProgress;

                    foreach (InstanceCheckStatus instanceCheckStatus in status.Instances)
                    {
                        String instanceName = instanceCheckStatus.InstanceName;
                        // Single throws if the session reports a name that is absent from the
                        // group; merging keeps at most one instance per name.
                        Instance instance = groupForAttachCheck.SelectMany(g => g.SqlInstances).Single(i => i.Name == instanceName);
                        NotifyInstanceCheckStatus(instance, instanceCheckStatus);
                    }
                    Thread.Sleep(UpdateAttachabilityStatusInterval);
                }
            }
        }

        private void NotifyInstanceCheckStatus(Instance instance, InstanceCheckStatus instanceCheckStatus)
        {
            // IsChanged sits left of && so it runs, and records the state, on every poll, even for
            // instances that have not failed. The failure is therefore raised only on the poll
            // where a failed state first appears or changes.
            if (IsChanged(instanceCheckStatus) && instanceCheckStatus.IsCheckFailed)
            {
                _logger.Debug(@"Attachability failed for the instance '{0}'. Failure reason: {1}",
                    instance.Name,
                    instanceCheckStatus.FailureReason);
                // The instance's databases are marked failed before the event is raised, so the
                // results saved later match the reported failure.
                SetAttachabilityFailed(instance, instanceCheckStatus.FailureException);
                OnInstanceCheckFailed(
                    instanceCheckStatus.InstanceName,
                    instanceCheckStatus.FailureReason,
                    instanceCheckStatus.FailureException);
            }

            foreach (DatabaseCheckStatus databaseCheckStatus in instanceCheckStatus.Databases)
            {
                // Database statuses are processed on every poll, whatever the instance's state.
                NotifyDatabaseCheckStatus(instance, instanceCheckStatus, databaseCheckStatus);
            }
        }

        private void NotifyDatabaseCheckStatus(Instance instance, InstanceCheckStatus instanceCheckStatus, DatabaseCheckStatus databaseCheckStatus)
        {
            // Repeated states are ignored, and the first sighting of a database counts as a
            // change. States other than InProgress and Finished raise nothing here but are still
            // stored.
            if (!IsChanged(instanceCheckStatus, databaseCheckStatus)) return;

            String databaseName = databaseCheckStatus.DatabaseName;
            // Single throws unless the instance lists the database exactly once.
            Database databaseToCheck = instance.Databases.Single(d => d.Name == databaseName);

            if (databaseCheckStatus.State == AttachabilityCheckState.InProgress)
            {
                Phase = SafeFormatter.Format(
                    SqlLocalization.Culture,
                    SqlLocalization.PerformingAttachabilityCheckForDatabaseFromSQLServerInstance,
                    databaseCheckStatus.DatabaseName, instanceCheckStatus.InstanceName);
                OnDatabaseCheckStarted(instanceCheckStatus.InstanceName, databaseCheckStatus.DatabaseName);
            }
            else
            {
                // A finished database has three outcomes: failed, skipped or passed. A skipped
                // database raises a skip event and is then also marked passed and reported as
                // succeeded.
                if (databaseCheckStatus.State == AttachabilityCheckState.Finished && databaseCheckStatus.IsCheckFailed)
                {
                    _logger.Debug(@"Attachability failed for the database '{0}'. Failure reason: {1}",
                        databaseToCheck.Name,
                        databaseCheckStatus.FailureReason);
                    databaseToCheck.CheckResults.SetSqlAttachabilityCheckFailedState
                        (databaseCheckStatus.FailureException);
                    if (databaseCheckStatus.IsDatabaseFileMissed)
                    {
                        // A missing file raises its own event in addition to the general failure
                        // event below.
                        OnDatabaseFileIsMissed(
                            instanceCheckStatus.InstanceName,
                            databaseCheckStatus.DatabaseName,
                            databaseCheckStatus.FailureException.ServerException.Exception);
                    }
                    OnDatabaseCheckFailed(
                        instanceCheckStatus.InstanceName,
                        databaseCheckStatus.DatabaseName,
                        databaseCheckStatus.FailureReason,
                        databaseCheckStatus.FailureException.ServerException.Exception);
                }
                else if (databaseCheckStatus.State == AttachabilityCheckState.Finished)
                {
                    if (databaseCheckStatus.IsDatabaseAttachabilitySkipped)
                    {
                        String skipReason = databaseCheckStatus.SkipReason;
                        _eventGenerator.GenerateEvent<DatabaseAttachabilitySkippedEvent, DatabaseAttachabilitySkippedEventDetailsInfo>(
                            new DatabaseAttachabilitySkippedEventDetailsInfo(
                                databaseCheckStatus.DatabaseName,
                                instanceCheckStatus.InstanceName,
                                _recoveryPoint.DisplayName,
                                _recoveryPoint.AgentId,
                                skipReason));
                    }

                    _logger.Debug(@"Attachability check finished for the database '{0}'", databaseToCheck.Name);
                    databaseToCheck.CheckResults.SetSqlAttachabilityCheckPassedState();
                    OnDatabaseCheckSucceeded(instanceCheckStatus.InstanceName, databaseCheckStatus.DatabaseName);
                }
            }
        }

        private ICollection<IGrouping<String, VolumeImageAttachabilityInfo>> GetGroupedVolumeImages()
        {
            // Image headers are read only on the first call. Later calls, including those from
            // GetDatabasesForAttachability, return the same objects, so merged instances and
            // result states carry over.
            if (_groupedVolumeImages != null)
            {
                return _groupedVolumeImages;
            }
            // Images without SQL databases get an empty collection. Instances go through
            // DataContractCloning.Clone, and the results set on these objects reach the headers
            // only through SaveAttachabilityResults. Groups are keyed by the volume group display
            // name, and groups in which no image holds an instance are dropped.
            _groupedVolumeImages = _recoveryPoint.VolumeImages.Select(image => new { image, header = image.ReadHeader() })
                                                                .Select(a => new { a, sqlInstances = a.header.VolumeImageComponents.HasSqlServerDatabases ? a.header.VolumeImageComponents.SqlServerComponents.Instances : new InstancesCollection() })
                                                                .Select(a => new VolumeImageAttachabilityInfo
                                                                                 {
                                                                                     VolumeImage = a.a.image,
                                                                                     SqlInstances = DataContractCloning.Clone(a.sqlInstances),
                                                                                     VolumeGroupName = a.a.header.VolumeImageComponents.VolumeGroupDisplayName
                                                                                 })
                                                                .GroupBy(x => x.VolumeGroupName)
                                                                .Where(x => x.Any(y => y.SqlInstances.Any()))
                                                                .ToList();

            // Merging changes the cached groups, so it happens only on this first build.
            MergeSqlInstancesWithinVolumeGroups(_groupedVolumeImages);

            return _groupedVolumeImages;
        }

        /// <summary>
        /// Builds, once, a map from each SqlServerVersion whose instance name is set in the
        /// settings to credentials for that instance. Every entry takes the same authentication
        /// mode, user name and password from the settings.
        /// </summary>
        private IDictionary<SqlServerVersion, InstanceCredentials> GetInstancesConfiguredForAttachability()
        {
            if (_instancesConfiguredForAttachability != null)
            {
                return _instancesConfiguredForAttachability;
            }
            _instancesConfiguredForAttachability = new Dictionary<SqlServerVersion, InstanceCredentials>();
            foreach (SqlServerVersion version in Enum.GetValues(typeof(SqlServerVersion)))
            {
                String instanceName = GetInstanceName(version);
                // Versions that GetInstanceName has no case for return String.Empty and are left
                // out.
                if (!String.IsNullOrEmpty(instanceName))
                {
                    var instanceInfo = new InstanceCredentials
                                       {
                                           InstanceName = instanceName,
                                           UseWindowsAuthentication = _attachabilitySettings.UseWindowsAuthentication,
                                           UserName = _attachabilitySettings.UserName,
                                           PasswordDecrypted = _attachabilitySettings.Password
                                       };
                    _instancesConfiguredForAttachability.Add(version, instanceInfo);
                }
            }
            return _instancesConfiguredForAttachability;
        }

        /// <summary>
        /// Flattens all images and all instances of the groups, then writes the full instance list
        /// to every image; WriteAttachabilityResults keeps only the names each header contains.
        /// After merging, the instances sit on each group's first image, so this spreading is what
        /// lets the other images of a group receive their results.
        /// </summary>
        private static void SaveAttachabilityResults(IEnumerable<IGrouping<String, VolumeImageAttachabilityInfo>> groupsForAttachCheck)
        {
            if (groupsForAttachCheck == null)
            {
                return;
            }

            var volumeImageInfos = groupsForAttachCheck.SelectMany(x => x).ToList();
            var volumeImages = volumeImageInfos.Select(x => x.VolumeImage).ToList();
            try
            {
                var sqlInstanceAttachabilityResutls = volumeImageInfos.SelectMany(r => r.SqlInstances).ToList();

                volumeImages.ForEach(image => WriteAttachabilityResults(image, sqlInstanceAttachabilityResutls));
            }
            catch (Exception e)
            {
                // Any failure while writing is wrapped in InvalidOperationException, with the
                // original kept as the inner exception.
                throw new InvalidOperationException(SqlLocalization.UnableSaveAttachabilityResults, e);
            }
        }

        private static void WriteAttachabilityResults(IVolumeImage image, IEnumerable<Instance> sqlInstanceAttachabilityResutls)
        {
            // Copies CheckResults from the result databases into this header's databases, matching
            // instance and database names ordinally. Results with no counterpart in this header
            // are skipped.
            image.UpdateHeader(header =>
            {
                foreach (var instanceResult in sqlInstanceAttachabilityResutls.Where(ir => header.VolumeImageComponents.SqlServerComponents.Instances.Any(i => i.Name == ir.Name)))
                {
                    // Single throws if the header lists the same instance name twice.
                    Instance instance = header.VolumeImageComponents.SqlServerComponents.Instances.Single(x => String.CompareOrdinal(x.Name, instanceResult.Name) == 0);
                    foreach (Database databaseResult in instanceResult.Databases.Where(dr => instance.Databases.Any(d => d.Name == dr.Name)))
                    {
                        Database databaseToCheck = instance.Databases.Single(x => String.CompareOrdinal(x.Name, databaseResult.Name) == 0);
                        databaseToCheck.CheckResults = databaseResult.CheckResults;
                    }
                }
            });

        }

        private void CheckInvalidDatabases()
        {
            // Each database that metadata reports as online corrupted gets a start event and then
            // a failure event. The message uses the corrupted text when IsOnline is true and the
            // offline text otherwise; these databases never get a success event.
            var inaccessibleSqlInstances = GetInvalidDatabases();
            foreach (MetadataInstance instance in inaccessibleSqlInstances)
            {
                foreach (MetadataDatabase database in instance.Databases)
                {
                    OnDatabaseCheckStarted(instance.Name, database.Name);
                    String failureReason = database.IsOnline
                        ? SqlLocalization.SQLDatabaseFromInstanceIsCorrupted
                        : SqlLocalization.SQLDatabaseFromInstanceIsOffline;
                    String failureReasonMessage = SafeFormatter.Format(
                        SqlLocalization.Culture,
                        failureReason,
                        database.Name,
                        instance.Name);
                    OnDatabaseCheckFailed(
                        instance.Name,
                        database.Name,
                        failureReasonMessage);
                }
            }
        }

        private static void SetAttachabilityFailed(Instance instance, WCFClientBase.ServerError exception)
        {
            // Marks every non-system database of the instance as failed, except those flagged by
            // IsReportServiceDatabase or IsPolyBaseDatabase, and stores the error as LastError.
            // Unlike the listing in GetDatabasesForAttachability, databases flagged by
            // IsSecondaryRoleDatabase are included.
            foreach (Database database in instance.NonSystemDatabases()
                .Where(d => !d.IsReportServiceDatabase() && !d.IsPolyBaseDatabase(instance)))
            {
                database.CheckResults.SetSqlAttachabilityCheckFailedState(exception);
                database.CheckResults.LastError = exception;
            }
        }

        /// <summary>
        /// Returns the groups with instances of the listed versions removed. Example: an image
        /// holding Sql2005 and Sql2012 instances, with Sql2005 listed, becomes a new info holding
        /// only the Sql2012 instance. An image with nothing removed is kept as it is, and a group
        /// whose images end up without instances is dropped.
        /// </summary>
        private static IEnumerable<IGrouping<String, VolumeImageAttachabilityInfo>> FilterNonconfiguredInstances(
            IEnumerable<IGrouping<String, VolumeImageAttachabilityInfo>> groupedImages,
            IEnumerable<SqlServerVersion> notConfiguredInstances)
        {
            // Collects the image infos that survive filtering, whether rebuilt or unchanged.
            var notConfiguredVersions = new Collection<VolumeImageAttachabilityInfo>();
            foreach (VolumeImageAttachabilityInfo volumeImageInfo in
                groupedImages.SelectMany(group =>
                    group.Select(volumeImageInfo => volumeImageInfo)))
            {
                IEnumerable<Instance> instancesToCheck =
                    volumeImageInfo.SqlInstances.Where(
                        instance => !notConfiguredInstances.Contains(instance.Version));
                // A new info is built only when at least one instance was removed, so the original
                // info and its collection stay untouched.
                if (volumeImageInfo.SqlInstances.Count > instancesToCheck.Count())
                {
                    var newImageInfo = new VolumeImageAttachabilityInfo
                                           {
                                               VolumeGroupName = volumeImageInfo.VolumeGroupName,
                                               VolumeImage = volumeImageInfo.VolumeImage,
                                               SqlInstances = new InstancesCollection()
                                           };
                    foreach (Instance instance in instancesToCheck)
                    {
                        newImageInfo.SqlInstances.Add(instance);
                    }
                    notConfiguredVersions.Add(newImageInfo);
                }
                else
                {
                    notConfiguredVersions.Add(volumeImageInfo);
                }
            }

            // Regroups by VolumeGroupName. The result is lazy, and the caller materializes it with
            // ToList.
            IEnumerable<IGrouping<string, VolumeImageAttachabilityInfo>> result =
                notConfiguredVersions.GroupBy(x => x.VolumeGroupName)
                    .Where(group => group.Any(imageInfo => imageInfo.SqlInstances.Any()));
            return result;
        }

        private String GetInstanceName(SqlServerVersion version)
        {
            // Any version without a case below, including Undefined, yields String.Empty, which
            // marks the version as not configured.
            var result = String.Empty;
            switch (version)
            {
                case SqlServerVersion.Sql2005:
                    result = _attachabilitySettings.Sql2005InstanceName;
                    break;
                case SqlServerVersion.Sql2008:
                    result = _attachabilitySettings.Sql2008InstanceName;
                    break;
                case SqlServerVersion.Sql2008R2:
                    result = _attachabilitySettings.Sql2008R2InstanceName;
                    break;
                case SqlServerVersion.Sql2012:
                    result = _attachabilitySettings.Sql2012InstanceName;
                    break;
                case SqlServerVersion.Sql2014:
                    result = _attachabilitySettings.Sql2014InstanceName;
                    break;
                case SqlServerVersion.Sql2016:
                    result = _attachabilitySettings.Sql2016InstanceName;
                    break;
                case SqlServerVersion.Sql2017:
                    result = _attachabilitySettings.Sql2017InstanceName;
                    break;
            }
            return result;
        }

        private IEnumerable<MetadataInstance> GetInvalidDatabases()
        {
            if (_invalidDatabases == null)
            {
                // Reads only the first volume image's metadata, so First throws on a recovery
                // point with no images.
                List<MetadataInstance> valueInstances = _recoveryPoint.VolumeImages.First().ReadHeader().Metadata.SqlMetadata.GetOnlineCorruptedSqlDatabases().ToList();
                // Both branches store a non-null sequence, so an empty result is cached too and
                // the header is not read again.
                _invalidDatabases = valueInstances.Any() ? (IEnumerable<MetadataInstance>)valueInstances : Enumerable.Empty<MetadataInstance>();
            }
            return _invalidDatabases;
        }

        private void AddInvalidDatabases(IDictionary<String, ICollection<String>> databasesList)
        {
            // Adds metadata-reported database names to the per-instance listing, creating the
            // instance's entry when it is missing.
            var invalidDatabases = GetInvalidDatabases();
            foreach (var instance in invalidDatabases)
            {
                if (databasesList.ContainsKey(instance.Name))
                {
                    databasesList[instance.Name].AddRange(instance.Databases.Select(x => x.Name));
                }
                else
                {
                    databasesList[instance.Name] = new Collection<String>();
                    databasesList[instance.Name].AddRange(instance.Databases.Select(x => x.Name));
                }
            }
        }

        private IEnumerable<SqlServerVersion> GetNotConfiguredVersions(
            IEnumerable<IGrouping<String, VolumeImageAttachabilityInfo>> groupedImages)
        {
            // Lists every distinct version among the instances of all groups. The query is lazy
            // and is evaluated by the caller's ToList.
            IEnumerable<SqlServerVersion> allVersionsToCheck = groupedImages.SelectMany(
                x => x.SelectMany(
                    y => y.SqlInstances.Select(z => z.Version))).Distinct();
            // Only the newest configured version is compared against. With no configured version
            // at all, Max on the empty key set throws InvalidOperationException, which the
            // caller's catch records.
            SqlServerVersion latestSqlVersion = GetInstancesConfiguredForAttachability().Keys.Max();

            return
                allVersionsToCheck.Where(x => !SqlVersionManager.IsCompatibleWith(x, latestSqlVersion));
        }

        /// <summary>
        /// For each backup version, walks AttachabilityHelper.GetNextSqlVersion from the version
        /// itself until it finds a configured version, and files the backup version under it. A
        /// version that is itself configured maps to itself. Reaching Undefined means there is no
        /// target, and the version is left out.
        /// </summary>
        private static IDictionary<SqlServerVersion, IEnumerable<SqlServerVersion>> GetVersionsCheckMap(
            IEnumerable<SqlServerVersion> versionsToCheck,
            IEnumerable<SqlServerVersion> versionsConfiguredForAttach)
        {
            var result = new Dictionary<SqlServerVersion, ICollection<SqlServerVersion>>();
            foreach (SqlServerVersion version in versionsToCheck)
            {
                SqlServerVersion tempVersion = version;
                while (true)
                {
                    if (versionsConfiguredForAttach.Contains(tempVersion))
                    {
                        if (!result.ContainsKey(tempVersion))
                        {
                            result[tempVersion] = new Collection<SqlServerVersion>();
                        }
                        result[tempVersion].Add(version);
                        break;
                    }
                    tempVersion = AttachabilityHelper.GetNextSqlVersion(tempVersion);
                    if (tempVersion == SqlServerVersion.Undefined)
                    {
                        // No SQL Server to attach to for this specific version
                        break;
                    }
                }
            }
            // Only changes the value type; each value still wraps the collection filled above.
            IDictionary<SqlServerVersion, IEnumerable<SqlServerVersion>> map =
                result.ToDictionary(x => x.Key,
                    y => y.Value.Select(x => x));
            return map;
        }

        /// <summary>
        /// Wraps the reason in an exception, with the server's exception as inner when one is
        /// given. It raises InstanceCheckFailed if anyone is subscribed and adds the exception to
        /// _exceptions in every case.
        /// </summary>
        private void OnInstanceCheckFailed(String instanceName, String failureReason, WCFClientBase.ServerError failure = null)
        {
            var innerException = failure == null ? null : failure.ServerException.Exception;
            var exception = new InstanceAttachabilityCheckFailedException(
                SafeFormatter.Format(
                SqlLocalization.Culture,
                SqlLocalization.FailedToCheckAttachabilityOnSQLServerInstance,
                instanceName,
                failureReason),
                innerException);

            var handler = InstanceCheckFailed;
            if (handler != null)
            {
                var eventArgs = new AttachabilityCheckEventArgs
                {
                    InstanceName = instanceName,
                    FailureException = exception
                };
                handler(this, eventArgs);
            }

            _exceptions.Add(exception);
        }

        private void OnDatabaseCheckStarted(String instanceName, String databaseName)
        {
            var handler = DatabaseCheckStarted;
            if (handler != null)
            {
                var eventArgs = new AttachabilityCheckEventArgs
                {
                    InstanceName = instanceName,
                    DatabaseName = databaseName
                };
                handler(this, eventArgs);
            }
        }

        private void OnDatabaseCheckSucceeded(String instanceName, String databaseName)
        {
            var handler = DatabaseCheckSucceeded;
            if (handler != null)
            {
                var eventArgs = new AttachabilityCheckEventArgs
                {
                    InstanceName = instanceName,
                    DatabaseName = databaseName
                };
                handler(this, eventArgs);
            }
        }

        private void OnDatabaseCheckFailed(String instanceName, String databaseName, String failureReason, Exception innerException = null)
        {
            // With a subscriber, the exception goes only to the event; with none, it is stored in
            // _exceptions. GetErrors therefore holds database failures only when nobody handled
            // them.
            var exception = new AttachabilityCheckFailedException(failureReason, innerException);

            var handler = DatabaseCheckFailed;
            if (handler != null)
            {
                var eventArgs = new AttachabilityCheckEventArgs
                {
                    InstanceName = instanceName,
                    DatabaseName = databaseName,
                    FailureException = exception
                };
                handler(this, eventArgs);
            }
            else
            {
                _exceptions.Add(exception);
            }
        }

        private void OnDatabaseFileIsMissed(String instanceName, String databaseName, Exception failureException = null)
        {
            // Unlike the failure event, this one records nothing when no handler is attached.
            var handler = DatabaseFileIsMissed;
            if (handler != null)
            {
                handler(
                    this,
                    new AttachabilityCheckEventArgs
                        {
                            InstanceName = instanceName,
                            DatabaseName = databaseName,
                            FailureException = failureException
                        }
                    );
            }
        }

        private void CheckImagesLocks()
        {
            // Guards the public entry points; an empty lock collection means LockImages has not
            // filled it.
            if (!_volumeImageLocks.Any())
            {
                throw new InvalidOperationException(
                    SqlLocalization.RecoveryPointsVolumeImagesMustBeLockedBeforeUsingAttachabilityCheckerFunctionality);
            }
        }

        private void ReleaseLocks()
        {
            // Disposes each lock; the collection itself is left in place.
            if (_volumeImageLocks != null)
            {
                foreach (IVolumeImageLock imageLock in _volumeImageLocks)
                {
                    imageLock.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true on the first sighting of an instance name or when its state differs from
        /// the stored one, and stores the new state either way. Example: polls returning
        /// InProgress, InProgress, Finished give true, false, true.
        /// </summary>
        private Boolean IsChanged(InstanceCheckStatus instance)
        {
            Boolean result = true;
            if (_lastKnownCheckState.ContainsKey(instance.InstanceName))
            {
                result = _lastKnownCheckState[instance.InstanceName] != instance.State;
            }
            _lastKnownCheckState[instance.InstanceName] = instance.State;
            return result;
        }

        /// <summary>
        /// Applies the same rule per database, keyed by the value AttachabilityHelper.GetFullDbName
        /// builds from the instance and database names.
        /// </summary>
        private Boolean IsChanged(InstanceCheckStatus instance, DatabaseCheckStatus db)
        {
            Boolean result = true;
            String s_key = AttachabilityHelper.GetFullDbName(instance.InstanceName, db.DatabaseName);
            if (_lastKnownCheckState.ContainsKey(s_key))
            {
                result = _lastKnownCheckState[s_key] != db.State;
            }
            _lastKnownCheckState[s_key] = db.State;
            return result;
        }

        /// <summary>
        /// After an aborted run, reports what the polling never finished: an instance failure for
        /// each instance whose name has no stored state, and a database failure for each database
        /// whose stored state is absent or not Finished. Example: if the run threw while the second
        /// group was mounting, all its instances and databases get failures, while first-group
        /// databases that reached Finished get none.
        /// </summary>
        private void NotifyAttachabilityCheckFailed(IEnumerable<IGrouping<String, VolumeImageAttachabilityInfo>> groupsForAttachCheck, Exception ex)
        {
            if (groupsForAttachCheck == null)
            {
                return;
            }
            foreach (Instance instance in groupsForAttachCheck.SelectMany(g => g.SelectMany(g1 => g1.SqlInstances)))
            {
                if (!_lastKnownCheckState.ContainsKey(instance.Name))
                {
                    OnInstanceCheckFailed(instance.Name, ex.Message);
                }

                foreach (Database db in instance.Databases)
                {
                    var dbName = AttachabilityHelper.GetFullDbName(instance.Name, db.Name);
                    if (!_lastKnownCheckState.ContainsKey(dbName) || (_lastKnownCheckState[dbName] != AttachabilityCheckState.Finished))
                    {
                        OnDatabaseCheckFailed(instance.Name, db.Name, ex.Message);
                    }
                }
            }
        }


        #region Disposable

        private void Dispose(Boolean disposing)
        {
            // The _disposed flag makes repeated calls do nothing. The job helper is disposed only
            // on the explicit path, while locks are released on both paths.
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_checkJobHelper != null)
                    {
                        _checkJobHelper.Dispose();
                        _checkJobHelper = null;
                    }
                }

                ReleaseLocks();

                _disposed = true;
            }
        }

        #endregion
    }
}
