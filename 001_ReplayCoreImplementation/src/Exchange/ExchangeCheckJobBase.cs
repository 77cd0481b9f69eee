/*
 * Checks the Exchange mailstores stored in one recovery point's volume images, leaving concrete
 * check jobs to fill in the abstract hooks. InitializeJobInternal loads the recovery point, its
 * Exchange version, a check helper and a display name. DoCheckJobInternal then locks every volume
 * image, builds MailstoreInfos from the image headers and lets the subclass create one child job
 * per mailstore and size the work. It pre-mounts the needed images and then runs the child jobs
 * one at a time, mounting and dismounting each mailstore's images and reporting attempted,
 * successful or failed state through the hooks. Failures are gathered and thrown together at the
 * end, the helper dismounts everything in a finally block, and the volume locks are held until
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.TaskParallelLibraryExtensions;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Exchange;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Localization.Base.Contracts;
using LegacyMailStore = Replay.Core.Contracts.RecoveryPoints.Components.Exchange.LegacyMailStore;
using LegacyStorageGroup = Replay.Core.Contracts.RecoveryPoints.Components.Exchange.LegacyStorageGroup;
using MailStore = Replay.Core.Contracts.RecoveryPoints.Components.Exchange.MailStore;

namespace Replay.Core.Implementation.Exchange
{
    /// <summary>
    /// Subclasses supply the check-specific parts: which paths are needed, whether mounts are
    /// writable, which timestamp property to stamp, how child jobs are created, and how each state
    /// change and result is recorded or announced.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is a complicated type")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "That's correct")]
    public abstract class ExchangeCheckJobBase : ParentBackgroundJob, IVolumeImagesUser
    {
        #region internal

        /// <summary>
        /// Discribes general information about Exchange mailstore
        /// </summary>
        protected class MailstoreInfo
        {
            public string DatabaseDisplayName { get; set; }

            public string DatabasePath { get; set; }

            /// <summary>
            /// The volume goes with DatabasePath so that the helper can find the volume image by
            /// either the path or the volume name; LogsVolume and SystemVolume serve the same role
            /// for their paths.
            /// </summary>
            public VolumeName DatabaseVolume { get; set; }

            public string LogsPath { get; set; }

            public VolumeName LogsVolume { get; set; }

            public string SystemPath { get; set; }

            public VolumeName SystemVolume { get; set; }

            public Guid Id { get; set; }

            /// <summary>
            /// Holds the distinct volume images that hold this mailstore's database, and also its
            /// logs and system folders unless only the database path is needed. They are mounted
            /// and dismounted around the child job and their headers are updated with check status.
            /// </summary>
            public IEnumerable<IVolumeImage> RelatedVolumeImages { get; set; }

            /// <summary>
            /// Set only when every needed path was resolved; if ProcessingError is set, this and
            /// the other mounted paths stay null.
            /// </summary>
            public string MountedDatabasePath { get; set; }

            /// <summary>
            /// Filled only when CheckNeedsOnlyDatabasePath is false, as is MountedSystemPath.
            /// </summary>
            public string MountedLogsPath { get; set; }

            public string MountedSystemPath { get; set; }

            /// <summary>
            /// Exactly one of the two mailstore references is set, depending on which builder
            /// created the info; ChangeMailstoreCheckStatusMetadata takes the legacy branch
            /// whenever this one is non-null.
            /// </summary>
            public LegacyMailStore Exchange2007Mailstore { get; set; }

            public MailStore Exchange2010Mailstore { get; set; }

            public ExchangeServerVersion ExchangeServerVersion { get; set; }

            /// <summary>
            /// Holds the flattened errors from resolving the mailstore's paths to volume images;
            /// the mailstore stays in MailstoreInfos even when this is set.
            /// </summary>
            public Exception ProcessingError { get; set; }

            /// <summary>
            /// The hash comes from Id alone, which matches the Id-based equality that
            /// MailstoreInfoComparer supplies for Distinct.
            /// </summary>
            public override int GetHashCode()
            {
                return Id.GetHashCode();
            }
        }

        /// <summary>
        /// Links source path, path on VI and VI together for further lookups.
        /// </summary>
        /// <remarks>
        /// For example, user might know source path such as C:\Program Files\Microsoft\Exchange Server\V14\mailbox\First Storage Group,
        /// which might not exist in VI, however there can be VI that contains it's volume, such as C:\, from which we can build path on VI
        /// </remarks>
        protected class MountedPathData
        {
            /// <summary>
            /// Physical path that the helper computes for PathOnVolumeImage on the mounted image.
            /// </summary>
            public string MountedPath { get; set; }

            /// <summary>
            /// Keeps the source path exactly as it was passed in, so GetRecoveryPointMailStores can
            /// match it against DatabasePath, LogsPath or SystemPath and pick up the right
            /// MountedPath.
            /// </summary>
            public string PathOnVolumeImage { get; set; }

            public IVolumeImage VolumeImage { get; set; }
        }
        
        /// <summary>
        /// Treats two infos as the same mailstore when their Ids match; this removes the duplicates
        /// that arise when a mailstore is listed in more than one volume image header.
        /// </summary>
        protected class MailstoreInfoComparer : IEqualityComparer<MailstoreInfo>
        {
            public bool Equals(MailstoreInfo x, MailstoreInfo y)
            {
                return x.Id == y.Id;
            }

            public int GetHashCode(MailstoreInfo obj)
            {
                return obj.Id.GetHashCode();
            }
        }

        /// <summary>
        /// Treats exceptions as equal when their message text matches, so repeated path errors
        /// collapse into one. For example, when the logs and system paths are identical and both
        /// fail, the same message appears only once.
        /// </summary>
        protected class ExceptionMessageComparer : IEqualityComparer<Exception>
        {
            public bool Equals(Exception x, Exception y)
            {
                return x.Message == y.Message;
            }

            public int GetHashCode(Exception obj)
            {
                return obj.Message.GetHashCode();
            }
        }

        #endregion

        /// <summary>
        /// Holds the chain locks taken by LockVolumes until Dispose releases them; every access
        /// locks on the list itself.
        /// </summary>
        readonly List<IVolumeImageLock> _volumeLocks = new List<IVolumeImageLock>();

        /// <summary>
        /// Gets a value indicating whether job needs only a database path for data
        /// </summary>
        protected abstract bool CheckNeedsOnlyDatabasePath { get; }
        /// <summary>
        /// Gets a value indicating whether job needs a mounting writable or not
        /// </summary>
        protected abstract bool CheckNeedsWritableMount { get; }
        /// <summary>
        /// Gets a property name where timestamp of a last {*} check resides
        /// </summary>
        protected abstract string LastCheckTimestampPropertyName { get; }
        /// <summary>
        /// Determines mailstores that need to be checked, total progress amount etc.
        /// </summary>
        protected abstract void DetermineAmountOfWorkToDo(CancellationToken cancellationToken);
        /// <summary>
        /// Creates all child jobs which will be executed
        /// </summary>
        protected abstract void CreateChildJobs();
        /// <summary>
        /// Sets the proflet attempting check state (before live update purposes)
        /// </summary>
        protected abstract void SetAttemptedCheckState(MailstoreInfo mailstoreInfo, CancellationToken cancellationToken);
        /// <summary>
        /// Sets the proflet check as successful (after live update purposes)
        /// </summary>
        protected abstract void SetSuccessfulCheckState(MailstoreInfo mailstoreInfo, CancellationToken cancellationToken);
        /// <summary>
        /// Sets the proflet check as failed (after live update purposes)
        /// </summary>
        protected abstract void SetFailedCheckState(MailstoreInfo mailstoreInfo, CancellationToken cancellationToken);
        /// <summary>
        /// Notifies the success result of the mailstore check
        /// </summary>
        protected abstract void NotifyMailstoreCheckSucceeded(MailstoreInfo mailstoreInfo);
        /// <summary>
        /// Notifies the failed result of the mailstore check
        /// </summary>
        protected abstract void NotifyMailstoreCheckFailed(MailstoreInfo mailstoreInfo, AggregateException exception);
        /// <summary>
        /// Notifies the cancel result of the mailstore check
        /// </summary>
        protected abstract void NotifyMailstoreCheckCanceled(MailstoreInfo mailstoreInfo);
        /// <summary>
        /// Notifies that the specific mailstore was corrupted
        /// </summary>
        protected abstract void NotifyMailstoreCorrupted(MailstoreInfo mailstoreInfo, DatabaseCheckFailedBaseException databaseCheckFailedBaseException);

        protected ExchangeCheckJobBase(DatabaseCheckJobRequestBase backgroundJobRequest)
            : base(backgroundJobRequest)
        {
        }

        /// <summary>
        /// Gets the request
        /// </summary>
        public new DatabaseCheckJobRequestBase Request => (DatabaseCheckJobRequestBase) base.Request;

        /// <summary>
        /// Gets the IDs of used volume images (in case particular underlying volume image validation failed)
        /// </summary>
        public IEnumerable<string> UsedVolumeImagesIds
        {
            // Asks the provider for the recovery point again instead of using _recoveryPoint, so
            // it does not depend on InitializeJobInternal having run.
            get
            {
                return RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId, false).VolumeImages.Select(vi => vi.Id);
            }
        }

        /// <summary>
        /// These dependencies are set from outside the class and must be present before
        /// InitializeJobInternal runs.
        /// </summary>
        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IAgentsRecoveryPointsProvider AgentsRecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public ICheckJobHelperFactory CheckJobHelperFactory { get; set; }


        /// <summary>
        /// Stays null until DoCheckJobInternal fills it, so GetMailstoreInfoForId, CreateChildJobs
        /// and every later step must come after that point.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Infos", Justification = "That's correct")]
        protected IEnumerable<MailstoreInfo> MailstoreInfos { get; private set; }

        protected IRecoveryPoint RecoveryPoint => _recoveryPoint;
        protected ExchangeServerVersion ExchangeServerVersion => _exchangeServerVersion;
        protected ICheckJobHelper CheckJobHelper => _checkJobHelper;
        protected string RecoveryPointDisplayName => _recoveryPointDisplayName;
        /// <summary>
        /// The base job runs DoCheckJobInternal as its work.
        /// </summary>
        protected override Action JobActionInternal => DoCheckJobInternal;

        private IRecoveryPoint _recoveryPoint;
        private ExchangeServerVersion _exchangeServerVersion;
        private ICheckJobHelper _checkJobHelper;
        private string _recoveryPointDisplayName;

        /// <summary>
        /// The order matters: the recovery point is loaded first because both the version lookup
        /// and GetRecoveryPointDisplayName read it.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            _recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId, false);
            _exchangeServerVersion = GetExchangeServerVersionFromRecoveryPoint(_recoveryPoint);
            _checkJobHelper = CheckJobHelperFactory.Create(Id);
            _recoveryPointDisplayName = GetRecoveryPointDisplayName();
        }

        /// <summary>
        /// When the main task ended faulted or canceled, every child job not already in
        /// CancellationRequested state is told to cancel before the base continuation runs.
        /// </summary>
        protected override void JobTaskContinuation(Task antecedent)
        {
            foreach (var job in ChildJobs.Where(job => job.Status != Replay.Reporting.Contracts.JobStatus.CancellationRequested))
            {
                if (antecedent.IsFaultedOrCanceled())
                {
                    job.Cancel();
                }
            }
            base.JobTaskContinuation(antecedent);
        }

        /// <summary>
        /// Each volume image is lock-chained with both the Exchange and UserIsListening purposes;
        /// the locks are kept in _volumeLocks and released only when the job is disposed.
        /// </summary>
        protected void LockVolumes(IEnumerable<IVolumeImage> volumeImages)
        {
            lock (_volumeLocks)
            {
                _volumeLocks.AddRange(volumeImages.Select(x => x.LockChain(VolumeImageLockPurposeFlags.Exchange | VolumeImageLockPurposeFlags.UserIsListening)));
            }
        }

        /// <summary>
        /// Gets the specific mailstore info for the provided id
        /// </summary>
        protected MailstoreInfo GetMailstoreInfoForId(Guid mailstoreId)
        {
            // Single throws InvalidOperationException when no info, or more than one, has the Id;
            // the Distinct step in GetRecoveryPointMailStores keeps Ids unique.
            return MailstoreInfos.Single(x => x.Id == mailstoreId);
        }

        /// <summary>
        /// Starts the volume images related to the specified mailstore so it could be checked.
        /// </summary>
        protected void MountVolumeImagesForMailstore(Guid mailstoreId)
        {
            var volumeImages = GetMailstoreInfoForId(mailstoreId).RelatedVolumeImages;
            foreach (var volumeImage in volumeImages)
            {
                // Writable or read-only mounting follows the subclass's CheckNeedsWritableMount.
                _checkJobHelper.MountVolumeImage(volumeImage, CheckNeedsWritableMount);
            }
        }

        /// <summary>
        /// Runs from RunChildJob's finally block; each dismount error is swallowed so the remaining
        /// images are still dismounted and the child job's own exception is not replaced.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to hide dismount exceptions")]
        protected void DismountVolumeImagesForMailstore(Guid mailstoreId)
        {
            var volumeImages = GetMailstoreInfoForId(mailstoreId).RelatedVolumeImages;
            foreach (var volumeImage in volumeImages)
            {
                try
                {
                    _checkJobHelper.DismountVolumeImage(volumeImage);
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// The helper is disposed once and set to null, and every volume lock is released and the
        /// list cleared under the same lock that LockVolumes uses.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_checkJobHelper != null)
                {
                    _checkJobHelper.Dispose();
                    _checkJobHelper = null;
                }

                lock (_volumeLocks)
                {
                    foreach (var volumeLock in _volumeLocks)
                    {
                        volumeLock.Dispose();
                    }

                    _volumeLocks.Clear();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Stores a DatabaseCheckResults object inside a VolumeImageHeader
        /// </summary>
        protected void SetCheckResults(VolumeImageHeader volumeImageHeader, Guid storeId, ExchangeCheckResults checkResults)
        {
            // A single timestamp is taken so the value written is the same whichever list the
            // mailstore is found in.
            var now = DateTime.UtcNow;

            var found = false;

            // The legacy storage groups are searched first; the loop stops at the first group that
            // holds a mailstore with storeId.
            if (volumeImageHeader.VolumeImageComponents.ExchangeComponents.LegacyStorageGroups != null)
            {
                foreach (var storageGroup in volumeImageHeader.VolumeImageComponents.ExchangeComponents.LegacyStorageGroups)
                {
                    // SingleOrDefault throws if one group lists the same ObjectGuid twice.
                    var mailstore = storageGroup.MailStores.SingleOrDefault(x => x.ObjectGuid == storeId);
                    if (mailstore != null)
                    {
                        mailstore.CheckResults = checkResults;

                        // The subclass names the timestamp property through
                        // LastCheckTimestampPropertyName; that property must exist on the
                        // mailstore's runtime type and accept a DateTime, or setting it fails.
                        var propertyInfo = mailstore.GetType().GetProperty(LastCheckTimestampPropertyName);
                        propertyInfo.SetValue(mailstore, now, null);

                        found = true;
                        break;
                    }
                }
            }

            // A match in the legacy groups ends the method, so the newer MailStores list is
            // searched only when there was no legacy match and the list is not null.
            if (found || volumeImageHeader.VolumeImageComponents.ExchangeComponents.MailStores == null)
                return;

            var exchange2010Mailstore = volumeImageHeader.VolumeImageComponents.ExchangeComponents.MailStores.SingleOrDefault(mailStore => mailStore.ObjectGuid == storeId);
            if (exchange2010Mailstore != null)
            {
                exchange2010Mailstore.CheckResults = checkResults;

                var propertyInfo = exchange2010Mailstore.GetType().GetProperty(LastCheckTimestampPropertyName);
                propertyInfo.SetValue(exchange2010Mailstore, now, null);
            }
        }

        /// <summary>
        /// Changes/Marks the status of the check job appropriately by either successful or failed marks using reflection
        /// </summary>
        protected void ChangeMailstoreCheckStatusMetadata(MailstoreInfo mailstoreInfo, string methodName, CancellationToken cancellationToken)
        {
            // Runs once per related volume image, rewriting each header through UpdateHeader. The
            // callback returns false when that header does not list the mailstore, and true after
            // it has stamped the timestamp and called the named method.
            var volumeImages = mailstoreInfo.RelatedVolumeImages;
            foreach (var volumeImage in volumeImages)
            {
                // Cancellation is checked between images, so a cancel can leave some headers
                // updated and others not.
                cancellationToken.ThrowIfCancellationRequested();

                volumeImage.UpdateHeader(header =>
                {

                    ExchangeCheckResults checkResults;

                    if (mailstoreInfo.Exchange2007Mailstore != null)
                    {
                        // This branch reads LegacyStorageGroups without a null check, so it
                        // assumes that any header listing a 2007 mailstore also has that list.
                        var mailstore = header.VolumeImageComponents.ExchangeComponents.LegacyStorageGroups.SelectMany(x => x.MailStores).SingleOrDefault(x => x.ObjectGuid == mailstoreInfo.Exchange2007Mailstore.ObjectGuid);
                        if (mailstore == null)
                        {
                            return false;
                        }

                        checkResults = mailstore.CheckResults;

                        // Passes the mailstore's own CheckResults back in, so the visible effect
                        // is that the LastCheckTimestampPropertyName timestamp is stamped before
                        // the status method runs.
                        SetCheckResults(header, mailstoreInfo.Exchange2007Mailstore.ObjectGuid, checkResults);
                    }
                    else
                    {
                        var mailstore = header.VolumeImageComponents.ExchangeComponents.MailStores.SingleOrDefault(x => x.ObjectGuid == mailstoreInfo.Exchange2010Mailstore.ObjectGuid);
                        if (mailstore == null)
                        {
                            return false;
                        }

                        checkResults = mailstore.CheckResults;

                        SetCheckResults(header, mailstoreInfo.Exchange2010Mailstore.ObjectGuid, checkResults);
                    }

                    // With help of reflection class are able to execute this needed methods - it simple and useful
                    var methodInfo = checkResults.GetType().GetMethod(methodName);
                    // methodName must name a public method on the runtime type of CheckResults
                    // that takes no arguments; it runs on the same object that is stored in the
                    // header being updated.
                    methodInfo.Invoke(checkResults, null);

                    return true;
                });
            }
        }

        /// <summary>
        /// Executes the powershell script
        /// </summary>
        private void ExecutePowerShellPrescript()
        {
            ExecutePowerShellScript(ScriptName.ExchangePrescript);
        }

        /// <summary>
        /// Executes the powershell script
        /// </summary>
        private void ExecutePowerShellPostscript()
        {
            ExecutePowerShellScript(ScriptName.ExchangePostscript);
        }

        /// <summary>
        /// Executes the powershell script
        /// </summary>
        private void ExecutePowerShellScript(ScriptName scriptName)
        {
            // The pre- and post-scripts run only for nightly checksum-check requests; every other
            // request skips them without error.
            if (Request is ChecksumCheckJobRequest request && Request.IsNightlyJob)
            {
                // The script receives the job type name and the checksum request itself as named
                // arguments.
                var scriptArguments = new Dictionary<string, object>
                {
                    { "JobClassName", JobType.ToString() },
                    { "ChecksumCheckJobRequest", request },
                };
                PowerShellExecutionService.RunPowerShellScriptFromFile(scriptName, scriptArguments, CancellationToken);
            }
        }


        /// <summary>
        /// Resolves the database path, plus the logs and system paths unless only the database path
        /// is needed, to volume images. It returns the entries that resolved together with an
        /// AggregateException for those that did not, or null when all resolved. For example, if
        /// the database resolves but the logs path does not, the result holds one entry and one
        /// exception.
        /// </summary>
        private Tuple<IEnumerable<MountedPathData>, AggregateException> GetVolumeImagesForMailStoreInfo(IRecoveryPoint recoveryPoint, MailstoreInfo mailstoreInfo, bool needsOnlyDatabasePath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var result = new List<MountedPathData>();
            var exceptionList = new List<Exception>();

            // Only InvalidOperationException is collected, so a missing image for one path does
            // not stop the other paths from being tried; any other exception type propagates at
            // once.
            Action<Action> safeInvoke = action =>
            {
                try
                {
                    action();
                }
                catch (InvalidOperationException ex)
                {
                    exceptionList.Add(ex);
                }
            };

            safeInvoke(() => AddVolumeImageForPath(recoveryPoint, result, mailstoreInfo.DatabaseVolume, mailstoreInfo.DatabasePath));

            if (!needsOnlyDatabasePath)
            {
                safeInvoke(() => AddVolumeImageForPath(recoveryPoint, result, mailstoreInfo.LogsVolume, mailstoreInfo.LogsPath));
                safeInvoke(() => AddVolumeImageForPath(recoveryPoint, result, mailstoreInfo.SystemVolume, mailstoreInfo.SystemPath));
            }

            AggregateException aggregateException = null;
            if (exceptionList.Any())
            {
                // Errors with identical messages are merged through ExceptionMessageComparer
                // before they are wrapped.
                aggregateException = new AggregateException(ExchangeLocalization.ErrorsGettingVolumesForMailStores, exceptionList.Distinct(new ExceptionMessageComparer()));
            }
            return new Tuple<IEnumerable<MountedPathData>, AggregateException>(result, aggregateException);
        }

        private void AddVolumeImageForPath(IRecoveryPoint recoveryPoint, ICollection<MountedPathData> collection, VolumeName volumeName, string path)
        {
            // The helper looks up the image by path or by volume name; a null result becomes an
            // InvalidOperationException that names the recovery point and the path.
            var volumeImage = _checkJobHelper.GetVolumeImageFromPathOrVolumeName(recoveryPoint, path, volumeName);

            if (volumeImage == null)
            {
                throw new InvalidOperationException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.VolumeImageInRecoveryPointHasNotBeenFoundForPath,
                    recoveryPoint.DisplayName, path));
            }

            // PathOnVolumeImage is stored as the source path unchanged, which is what the First
            // lookups in GetRecoveryPointMailStores compare against.
            collection.Add(new MountedPathData { VolumeImage = volumeImage, MountedPath = _checkJobHelper.GetPhysicalPathFromPathOnMountedVolumeImage(volumeImage, path), PathOnVolumeImage = path });
        }

        /// <summary>
        /// Job action that is guaranties to run on separate thread.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "mailstores", Justification = "That's correct")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "IExchangeDatabaseCheckJob", Justification = "This is interface name")]
        private void DoCheckJobInternal()
        {
            // The inner catches log the error and rethrow it, and the outer finally dismounts all
            // mounted images even when locking or building the mailstore list fails.
            try
            {
                try
                {
                    try
                    {
                        LockVolumes(_recoveryPoint.VolumeImages);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // A lock failure is rethrown with the recovery point's name, keeping the
                        // original as the inner exception.
                        throw new InvalidOperationException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.RecoveryPointCantBeLockedError, RecoveryPoint.DisplayName), ex);
                    }

                    ExecutePowerShellPrescript();

                    Phase = ExchangeCheckPhase.Initializing;

                    // Mailstores whose paths could not be resolved are still included here, with
                    // ProcessingError set.
                    MailstoreInfos = GetRecoveryPointMailStores(_recoveryPoint, _exchangeServerVersion, CancellationToken);

                    if (!MailstoreInfos.Any())
                    {
                        throw new InvalidOperationException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.RecoveryPointdDoesNotHaveAnyExchangeMailstores, RecoveryPoint.DisplayName));
                    }

                    // Child jobs are created only after MailstoreInfos exists, because each child
                    // carries a MailstoreId that is later looked up in it.
                    CreateChildJobs();

                    Phase = ExchangeCheckPhase.DeterminingDataToCheck;
                    DetermineAmountOfWorkToDo(CancellationToken);

                    Phase = ExchangeCheckPhase.Mounting;
                    // Any mount error thrown here ends the job before the Checking phase starts.
                    PreMountRequiredVolumeImages();

                    var exceptions = new List<Exception>();

                    Phase = ExchangeCheckPhase.Checking;

                    // Children run one after another; RunChildJob waits for each one before the
                    // next starts.
                    foreach (var childJob in ChildJobs)
                    {
                        var exchangeDatabaseCheckJob = childJob as IExchangeDatabaseCheckJob;
                        try
                        {
                            if (exchangeDatabaseCheckJob != null)
                            {
                                SetAttemptedCheckState(GetMailstoreInfoForId(exchangeDatabaseCheckJob.MailstoreId), CancellationToken);

                                RunChildJob(exchangeDatabaseCheckJob);

                                SetSuccessfulCheckState(GetMailstoreInfoForId(exchangeDatabaseCheckJob.MailstoreId), CancellationToken);
                                NotifyMailstoreCheckSucceeded(GetMailstoreInfoForId(exchangeDatabaseCheckJob.MailstoreId));

                            }
                            else
                            {
                                // This InvalidOperationException is not caught by the
                                // AggregateException handler below, so a child of the wrong type
                                // ends the loop and the remaining children are not run.
                                throw new InvalidOperationException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.ChildJobShouldBeOfSpecifiedType, "IExchangeDatabaseCheckJob"));
                            }
                        }
                        catch (AggregateException aggregateException)
                        {
                            // Flattening exposes the exceptions of nested aggregates so that the
                            // cancellation and corruption searches below can find them.
                            var flattenedAssertionException = aggregateException.Flatten();

                            var operationCanceledException =
                                flattenedAssertionException.InnerExceptions.FirstOrDefault(x => x is OperationCanceledException);
                            // A cancel seen inside a child always ends the job. If the job's own
                            // token was canceled, the canceled hook runs first; if only the child
                            // was canceled, a new OperationCanceledException is raised for the
                            // whole job.
                            if (operationCanceledException != null)
                            {
                                if (CancellationToken.IsCancellationRequested)
                                {
                                    NotifyMailstoreCheckCanceled(GetMailstoreInfoForId(exchangeDatabaseCheckJob.MailstoreId));
                                    CancellationToken.ThrowIfCancellationRequested();
                                }
                                else
                                {
                                    Logger.Warn("Cancellation was requested in a sub-job but is not propagated to the main job. Throwing a new one.");
                                    throw new OperationCanceledException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.ExchangeCheckJobCancelled, Id), operationCanceledException);
                                }
                            }

                            // The first DatabaseCheckFailedBaseException found, if any, marks the
                            // database as corrupted; any other failure is reported as a failed
                            // check. In both cases the failed state is set first.
                            var databaseCheckFailedException = flattenedAssertionException.InnerExceptions.OfType<DatabaseCheckFailedBaseException>().FirstOrDefault();
                            SetFailedCheckState(GetMailstoreInfoForId(exchangeDatabaseCheckJob.MailstoreId), CancellationToken);

                            if (databaseCheckFailedException != null)
                            {
                                NotifyMailstoreCorrupted(GetMailstoreInfoForId(exchangeDatabaseCheckJob.MailstoreId), databaseCheckFailedException);
                            }
                            else
                            {
                                NotifyMailstoreCheckFailed(GetMailstoreInfoForId(exchangeDatabaseCheckJob.MailstoreId), flattenedAssertionException);
                            }

                            // The failure is recorded and the loop goes on to the next mailstore
                            // rather than stopping.
                            exceptions.Add(flattenedAssertionException);
                            Logger.ErrorException(flattenedAssertionException, "Check job failed for mailstore '{0}'", GetMailstoreInfoForId(exchangeDatabaseCheckJob.MailstoreId).DatabaseDisplayName);
                        }
                    }

                    if (exceptions.Any())
                    {
                        // For example, with three children where the second fails, the first and
                        // third still run, this throws an aggregate holding one flattened
                        // exception, and the post-script is skipped.
                        throw new AggregateException(exceptions);
                    }

                    // Reached only when every child succeeded.
                    ExecutePowerShellPostscript();
                }

                catch (OperationCanceledException ex)
                {
                    Logger.DebugException(ex, "The job has been cancelled");
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.ErrorException(ex, "Exchange check job failed");
                    throw;
                }
            }
            finally
            {
                // Runs on success, failure and cancel alike, after each child's own dismount step.
                _checkJobHelper.DismountAllMountedVolumeImages();
            }
        }

        /// <summary>
        /// Mounts images before checks. Normally they would've been started by checks, but in this way we can catch issues with mounting them early.
        /// </summary>
        private void PreMountRequiredVolumeImages()
        {
            // Gathers the related images of every mailstore that has a child job and mounts each
            // image once, so an image shared by several mailstores is not mounted repeatedly.
            var volumeImages = new List<IVolumeImage>();
            foreach (var mailstoreId in ChildJobs.Where(x => x is IExchangeDatabaseCheckJob).Select(x => ((IExchangeDatabaseCheckJob)x).MailstoreId))
            {
                volumeImages.AddRange(GetMailstoreInfoForId(mailstoreId).RelatedVolumeImages);
            }

            foreach (var volumeImage in volumeImages.Distinct())
            {
                _checkJobHelper.MountVolumeImage(volumeImage, CheckNeedsWritableMount);
            }
        }

        /// <summary>
        /// Runs the child job, responsible for mounting and dismounting related volume images.
        /// </summary>
        /// <exception cref="AggregateException">Error occurred during the job run</exception>
        /// <exception cref="OperationCanceledException">Job has been cancelled.</exception>
        private void RunChildJob(IExchangeDatabaseCheckJob exchangeDatabaseCheckJob)
        {
            // The cancellation check comes after mounting and inside the try block, so the finally
            // still dismounts the images when the job is canceled at that point.
            try
            {
                MountVolumeImagesForMailstore(exchangeDatabaseCheckJob.MailstoreId);

                CancellationToken.ThrowIfCancellationRequested();

                exchangeDatabaseCheckJob.StartJob();
                exchangeDatabaseCheckJob.Wait();
            }
            finally
            {
                // Dismount errors are swallowed in DismountVolumeImagesForMailstore, so an
                // exception from the job itself is the one that propagates.
                DismountVolumeImagesForMailstore(exchangeDatabaseCheckJob.MailstoreId);
            }
        }

        /// <summary>
        /// Gets basic mailstore info for specific Mailstore (Exchange2010)
        /// </summary>
        /// <param name="mailStore">Exchange 2010 mailstore</param>
        /// <param name="version">Exchange server version</param>
        /// <returns>Mailstore info</returns>
        private static MailstoreInfo GetMailStoreInfoForMailStore(MailStore mailStore, ExchangeServerVersion version)
        {
            // Used for Exchange 2010, 2013 and 2016; all paths come from the mailstore itself, and
            // the caller's version is stored with it.
            var mailstoreInfo = new MailstoreInfo
            {
                DatabaseDisplayName = mailStore.Name,
                DatabasePath = mailStore.ExchangeDatabasePath,
                DatabaseVolume = mailStore.ExchangeDatabaseVolume,
                LogsPath = mailStore.LogFilePath,
                LogsVolume = mailStore.LogVolume,
                SystemPath = mailStore.SystemPath,
                SystemVolume = mailStore.SystemVolume,
                Id = mailStore.ObjectGuid,
                Exchange2010Mailstore = mailStore,
                ExchangeServerVersion = version
            };
            return mailstoreInfo;
        }

        /// <summary>
        /// Gets basic mailstore info for specific Mailstore (Exchange2007)
        /// </summary>
        /// <param name="legacyMailStore">Exchange 2007 mailstore</param>
        /// <param name="legacyStorageGroup">Exchange 2007 storagegroup</param>
        /// <returns>Mailstore info</returns>
        private static MailstoreInfo GetMailStoreInfoForLegacyMailStore(LegacyMailStore legacyMailStore, LegacyStorageGroup legacyStorageGroup)
        {
            // Logs and system paths come from the storage group, so every mailstore in one group
            // shares them; the version is always recorded as Exchange2007.
            var mailstoreInfo = new MailstoreInfo
            {
                DatabaseDisplayName = legacyMailStore.Name,
                DatabasePath = legacyMailStore.ExchangeDatabasePath,
                DatabaseVolume = legacyMailStore.ExchangeDatabaseVolume,
                LogsPath = legacyStorageGroup.LogFilePath,
                LogsVolume = legacyStorageGroup.LogVolume,
                SystemPath = legacyStorageGroup.SystemPath,
                SystemVolume = legacyStorageGroup.SystemVolume,
                Id = legacyMailStore.ObjectGuid,
                ExchangeServerVersion = ExchangeServerVersion.Exchange2007,
                Exchange2007Mailstore = legacyMailStore
            };
            return mailstoreInfo;
        }

        /// <summary>
        /// Scans volume images for specified type and returns basic mailstore info
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This a complicated method")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "A bit later")]
        private IEnumerable<MailstoreInfo> GetRecoveryPointMailStores(IRecoveryPoint recoveryPoint, ExchangeServerVersion exchangeServerVersion, CancellationToken cancellationToken)
        {
            // Each volume image header is read and parsed using the one version found for the
            // whole recovery point; images whose headers have no Exchange components are skipped.
            var result = new List<MailstoreInfo>();
            foreach (var vi in recoveryPoint.VolumeImages)
            {
                ExchangeComponents exchangeComponents = vi.ReadHeader().VolumeImageComponents.ExchangeComponents;

                if (exchangeComponents == null) 
                    continue;

                switch (exchangeServerVersion)
                {
                    case ExchangeServerVersion.Exchange2007:
                        // Exchange 2007 on the x86 platform is rejected with
                        // NotSupportedException, with the version and platform named in the
                        // message.
                        if (exchangeComponents.Platform == PeFilePlatform.x86)
                        {
                            var platform = SafeFormatter.Format(ExchangeLocalization.Culture, "{0} {1}", exchangeServerVersion.ToLocalizedString(), exchangeComponents.Platform.ToLocalizedString());
                            throw new NotSupportedException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.ExchangeVersionIsNotSupported, platform));
                        }

                        foreach (var legacyStorageGroup in exchangeComponents.LegacyStorageGroups)
                        {
                            result.AddRange(legacyStorageGroup.MailStores.Select(legacyMailStore => GetMailStoreInfoForLegacyMailStore(legacyMailStore, legacyStorageGroup)));
                        }
                        break;
                    case ExchangeServerVersion.Exchange2010:
                    case ExchangeServerVersion.Exchange2013:
                    case ExchangeServerVersion.Exchange2016:
                        result.AddRange(exchangeComponents.MailStores.Select(x => GetMailStoreInfoForMailStore(x, exchangeServerVersion)));
                        break;
                    // Undefined and any other version throw here, but only once an image that has
                    // Exchange components is reached; if there is none, the empty list is caught
                    // later by the caller.
                    default:
                        throw new NotSupportedException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.ExchangeVersionIsNotSupported, exchangeServerVersion.ToLocalizedString()));
                }
            }

            // Deduplicates by Id; Distinct keeps the first occurrence of a mailstore that appears
            // in several headers.
            result = result.Distinct(new MailstoreInfoComparer()).ToList();

            foreach (var mailStoreInfo in result)
            {
                // Path lookup runs for each mailstore after deduplication, so each mailstore is
                // resolved only once.
                var folders = GetVolumeImagesForMailStoreInfo(recoveryPoint, mailStoreInfo, CheckNeedsOnlyDatabasePath, cancellationToken);

                var data = folders.Item1.ToList();
                mailStoreInfo.RelatedVolumeImages =
                    data.Select(x => x.VolumeImage).Distinct().ToList();

                if (folders.Item2 == null)
                {
                    // The mounted paths are filled only when no errors were found, so each First
                    // lookup is guaranteed a matching entry; identical paths simply match the same
                    // entry.
                    mailStoreInfo.MountedDatabasePath = data.First(x => x.PathOnVolumeImage == mailStoreInfo.DatabasePath).MountedPath;

                    if (!CheckNeedsOnlyDatabasePath)
                    {
                        mailStoreInfo.MountedLogsPath = data.First(x => x.PathOnVolumeImage == mailStoreInfo.LogsPath).MountedPath;
                        mailStoreInfo.MountedSystemPath = data.First(x => x.PathOnVolumeImage == mailStoreInfo.SystemPath).MountedPath;
                    }
                }
                else
                {
                    // On any resolution error, the mounted paths stay null and RelatedVolumeImages
                    // holds only the images that were found.
                    mailStoreInfo.ProcessingError = folders.Item2.Flatten();
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the display text from the volume names that carry Exchange databases joined by ",
        /// ", the agent's display name, the creation time converted to local time, and the core
        /// product name.
        /// </summary>
        private string GetRecoveryPointDisplayName()
        {
            var agentRecoveryPointsInfo = AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(RecoveryPoint.AgentId, false);
            var agentName = agentRecoveryPointsInfo.AgentDisplayName;
            var volumes = RecoveryPoint.VolumeImages.Where(vm => vm.GetSummaryInfo().HasExchangeMetadata && vm.GetSummaryInfo().VolumeImageComponents.HasExchangeDatabases);
            var volumeNames = volumes.Select(x => x.VolumeName.DisplayName);
            var displayName = SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.VolumeDisplayNameWithTime, string.Join(", ", volumeNames), agentName, RecoveryPoint.UtcCreateTimestamp.UtcToLocal().ToString(ExchangeLocalization.Culture), WhiteLabelingService.WhiteLabelingInfo.CoreProductName);

            return displayName;
        }

        /// <summary>
        /// Returns the version from the first image whose header reports Exchange databases, or
        /// Undefined when no image does.
        /// </summary>
        private static ExchangeServerVersion GetExchangeServerVersionFromRecoveryPoint(IRecoveryPoint recoveryPoint)
        {
            foreach (var vi in recoveryPoint.VolumeImages)
            {
                VolumeImageHeader vimgHeader = vi.ReadHeader();
                if (vimgHeader.VolumeImageComponents.HasExchangeDatabases)
                {
                    return vimgHeader.VolumeImageComponents.ExchangeComponents.Version;
                }
            }

            return ExchangeServerVersion.Undefined;
        }
    }
}
