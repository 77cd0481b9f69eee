/*
 * Background job that verifies the checksums of one Exchange database inside a mounted volume
 * image. InitializeJobInternal records the Exchange version. DetermineAmountOfWorkToDo then builds
 * the database checker and sets TotalWork in bytes. CheckDatabase, the job action, raises a start
 * event and blocks until the checker finishes, with progress reported through
 * CheckerProgressCallback. If an earlier image in the chain holds a successful checksum result for
 * this mailstore, the checker also receives a bitmap of the blocks changed since that image.
 * Dispose releases the checker and the mount.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Exchange;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using LegacyMailStore = Replay.Core.Contracts.RecoveryPoints.Components.Exchange.LegacyMailStore;
using MailStore = Replay.Core.Contracts.RecoveryPoints.Components.Exchange.MailStore;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.DatabaseChecksumCheckJob, IsCancelable = true, JobProgressUnitName = "bytes")]
    public sealed class DatabaseChecksumCheckJob : ChildBackgroundJob, IDatabaseChecksumCheckJob
    {
        /// <summary>
        /// Bit tested in a mailstore's CheckResults.Flags. An earlier result counts as a successful
        /// checksum check only when this bit is set.
        /// </summary>
        private const int ChecksumCheckedFlag = 0x100;

        private IVolumeImageReadOnlyMount _volumeImageReadOnlyMount;
        private IExchangeDatabaseChecker _exchangeDatabaseChecker;
        /// <summary>
        /// Set from the request in InitializeJobInternal and left at its default until then. That
        /// call must therefore come before DetermineAmountOfWorkToDo, which uses the value both for
        /// the EdbFile and when searching earlier images.
        /// </summary>
        private ExchangeServerVersion _edbVersion;

        public DatabaseChecksumCheckJob(DatabaseChecksumCheckJobRequest request) : base(request)
        {
            Summary = SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.DatabaseChecksumCheck, request.ExchangeDatabaseDisplayName);
        }

        public new DatabaseChecksumCheckJobRequest Request
        {
            get { return (DatabaseChecksumCheckJobRequest)base.Request; }
        }

        [ExternalDependency]
        public IExchangeDatabaseCheckerFactory ExchangeDatabaseCheckerFactory { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        public Guid MailstoreId
        {
            get { return Request.MailstoreId; }
        }

        protected override Action JobActionInternal
        {
            get { return CheckDatabase; }
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "DetermineDataToCheckTask", Justification = "International")]
        public void DetermineAmountOfWorkToDo()
        {
            using (NDC.Push("DetermineDataToCheckTask"))
            using (NDC.PushNameValuePair("Database", Request.ExchangeDatabasePath))
            using (NDC.PushNameValuePair("DatabaseVersion", Request.ExchangeServerVersion))
                try
                {
                    Logger.Info("Determining data to check checksum for database");

                    var edbFile = new EdbFile
                    {
                        Path = Request.ExchangeDatabasePath,
                        DisplayPath = Request.ExchangeDatabaseDisplayName,
                        EdbVersion = _edbVersion
                    };

                    // The job takes the mount from the request and disposes it in Dispose.
                    _volumeImageReadOnlyMount = Request.Mount;

                    // The changed-blocks argument is null when no earlier successful check is
                    // found.
                    _exchangeDatabaseChecker = ExchangeDatabaseCheckerFactory.Create(edbFile, _volumeImageReadOnlyMount, Request.MaxParallelChecks,
                                                                                     Request.MaxChecksumMismatches,
                                                                                     GetChangedBlocksSincePreviousChecksumCheck(Request.VolumeImage),
                                                                                     GetVolumeClusterSize(Request.VolumeImage), Request.MaxEdbExtentSize,
                                                                                     Request.MaxParallelReads, Request.MaxBuffersCount);

                    // Progress is counted in bytes, matching the JobProgressUnitName in the class
                    // attribute.
                    TotalWork = _exchangeDatabaseChecker.TotalBytesToProcess;
                    Progress = 0;
                }
                catch (Exception e)
                {
                    Logger.ErrorException(e, "Error determining data to check checksum for database");
                    // The exception is logged and then rethrown so that the caller still sees the
                    // failure.
                    throw;
                }
        }

        /// <summary>
        /// Each field is nulled after disposal, so a second call does not dispose the checker or
        /// the mount again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_exchangeDatabaseChecker != null)
                {
                    _exchangeDatabaseChecker.Dispose();
                    _exchangeDatabaseChecker = null;
                }

                if (_volumeImageReadOnlyMount != null)
                {
                    _volumeImageReadOnlyMount.Dispose();
                    _volumeImageReadOnlyMount = null;
                }
            }

            base.Dispose(disposing);
        }

        protected override void InitializeJobInternal()
        {
            _edbVersion = Request.ExchangeServerVersion;
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ChecksumCheckTask", Justification = "International")]
        private void CheckDatabase()
        {
            // An error already recorded on the request fails the job before any event is raised.
            if (Request.ProcessingError != null)
                throw Request.ProcessingError;

            using (NDC.Push("ChecksumCheckTask"))
            using (NDC.PushNameValuePair("Database", Request.ExchangeDatabasePath))
            using (NDC.PushNameValuePair("DatabaseVersion", Request.ExchangeServerVersion))
            {
                // A null recovery point is allowed and gives an empty display name in the event.
                var recoveryPoint = RecoveryPointsProvider.SafeGetRecoveryPoint(Request.VolumeImage.RecoveryPointId, false);

                var eventDetails =
                    new DatabaseChecksumCheckEventDetailsInfo(Request.ExchangeDatabasePath, (recoveryPoint == null ? string.Empty : recoveryPoint.DisplayName),
                                                              Request.AgentIds.Single(), Id);

                EventGenerator.GenerateEvent<ChecksumCheckStartedForDatabaseEvent, DatabaseChecksumCheckEventDetailsInfo>(eventDetails);
                Logger.Info("Checking checksum for database");

                Task checkTask = _exchangeDatabaseChecker.StartDatabaseCheck(CancellationToken, CheckerProgressCallback);
                // Wait blocks the job thread until the check ends. A faulted or cancelled task
                // surfaces from Wait as an AggregateException.
                checkTask.Wait();
            }
        }

        private IBitmap GetChangedBlocksSincePreviousChecksumCheck(IVolumeImage volumeImage)
        {
            // A base image has no earlier image to compare with, so the result is null.
            if (!volumeImage.IsBaseImage)
            {
                // Walks back from the newest earlier image and stops at the first image that lacks
                // Exchange metadata. For example, with image C preceded by B (checked) and A, the
                // result is C.GetChangedBlocksSince(B). If B lacks metadata, the walk stops there
                // and returns null even when A was checked.
                for (var currentVolumeImage = volumeImage.PreviousImage;
                     currentVolumeImage != null && currentVolumeImage.GetSummaryInfo().HasExchangeMetadata;
                     currentVolumeImage = currentVolumeImage.PreviousImage)
                {
                    if (IsDatabaseChecksumCheckSuccess(currentVolumeImage, _edbVersion, Request.MailstoreId))
                        return volumeImage.GetChangedBlocksSince(currentVolumeImage, false);
                }
            }

            return null;
        }

        private static bool IsDatabaseChecksumCheckSuccess(IVolumeImage volumeImage, ExchangeServerVersion edbVersion, Guid mailstoreId)
        {
            var volumeimageHeader = volumeImage.ReadHeader();
            var exchangeComponents = volumeimageHeader.VolumeImageComponents.ExchangeComponents;

            // Missing Exchange components throw, which aborts DetermineAmountOfWorkToDo.
            if (exchangeComponents == null)
            {
                throw new InvalidOperationException(SafeFormatter.Format(ExchangeLocalization.Culture,
                                                                         ExchangeLocalization.VolumeImageDoesNotHaveExchangeMetadata, volumeImage.DisplayName));
            }

            // Exchange 2007 keeps mailstores inside legacy storage groups, while 2010, 2013 and
            // 2016 keep a flat list. Any other version falls through and throws.
            switch (edbVersion)
            {
                case ExchangeServerVersion.Exchange2007:
                    {
                        LegacyStorageGroupCollection legacyStorageGroups = exchangeComponents.LegacyStorageGroups;
                        // An absent mailstore returns false, so the walk moves on to the next
                        // older image. SingleOrDefault throws if the same id appears twice.
                        LegacyMailStore legacyMailStore = legacyStorageGroups.SelectMany(sg => sg.MailStores).SingleOrDefault(mailStore => mailStore.ObjectGuid == mailstoreId);

                        if (legacyMailStore == null)
                            return false;

                        return ((int)legacyMailStore.CheckResults.Flags & ChecksumCheckedFlag) == ChecksumCheckedFlag;
                    }
                case ExchangeServerVersion.Exchange2010:
                case ExchangeServerVersion.Exchange2013:
                case ExchangeServerVersion.Exchange2016:
                    {
                        MailStore mailStore = exchangeComponents.MailStores.SingleOrDefault(x => x.ObjectGuid == mailstoreId);

                        if (mailStore == null)
                            return false;

                        return ((int)mailStore.CheckResults.Flags & ChecksumCheckedFlag) == ChecksumCheckedFlag;
                    }
            }

            throw new InvalidOperationException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.ExchangeVersionIsNotSupported, mailstoreId));
        }

        private static uint GetVolumeClusterSize(IVolumeImage volumeImage)
        {
            Volume volume = volumeImage.VolumeMetadata;
            // The cluster size passed to the checker is the volume's allocation unit size from the
            // image metadata.
            return volume.AllocationUnitSize;
        }

        private void CheckerProgressCallback(ulong bytesProcessed, ulong totalBytesToProcess)
        {
            // Only bytesProcessed is used. The total stays as set in DetermineAmountOfWorkToDo.
            Progress = bytesProcessed;
        }
    }
}
