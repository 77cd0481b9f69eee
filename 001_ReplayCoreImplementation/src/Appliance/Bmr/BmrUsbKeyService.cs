/*
 * Tracks the creation of a BMR USB key and checks whether one can be made, keeping the job's
 * progress as a persisted CreateBmrUsbKeyDetails configuration through the ConfigurableService
 * base. StartCreateUsbKeyJob resets that stored state and queues the background job, but only
 * while no CreateBmrUsbKey job is active. CheckPrerequisites first looks for missing BMR content,
 * then mounts the recovery partition and lists USB disks big enough to receive its contents.
 * ObtainBmrUsbKeyDetails returns the stored state, turning a leftover Running state into
 * NeverCreated when no matching job is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Replay.Common.Constants;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Appliance.Bmr;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Appliance.Bmr
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
        Justification = "Do not need to override Dispose method")]
    public class BmrUsbKeyService : ConfigurableService<CreateBmrUsbKeyDetails>, IBmrUsbKeyService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Disks whose Model equals this value, ignoring case, are never offered as USB targets
        /// even when they sit on the USB bus.
        /// </summary>
        private const string IdsdmCardModelName = "IDSDM";

        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IRasrContentHelper _rasrContentHelper;
        private readonly IMsftStorageObjectsProvider _msftStorageObjectsProvider;

        public const string ServiceConfigurationName = "BmrUsbKeyDetails";

        public BmrUsbKeyService(IConfigurationService configurationService, IBackgroundJobService backgroundJobService,
            IRasrContentHelper rasrContentHelper, IMsftStorageObjectsProviderFactory storageObjectsProviderFactory)
                : base(configurationService, ServiceConfigurationName, false)
        {
            _backgroundJobService = backgroundJobService;
            _rasrContentHelper = rasrContentHelper;
            // The provider is fetched once here and reused for every disk query in
            // GetValidUsbTargets.
            _msftStorageObjectsProvider = storageObjectsProviderFactory.GetMsftStorageObjectsProvider();
        }

        /// <summary>
        /// Returns null instead of a job when a CreateBmrUsbKey job is already active, so at most
        /// one such job is queued through this method.
        /// </summary>
        public IBackgroundJob StartCreateUsbKeyJob(CreateBmrUsbKeyJobRequest request)
        {
            if (_backgroundJobService.BackgroundJobsProvider.ActiveJobs.Any(x => x.JobType == BackgroundJobType.CreateBmrUsbKey))
            {
                return null;
            }

            // The reset is written before the job is pushed, so it replaces details from an
            // earlier run and is not written after the new job has been queued.
            SetCreateUsbKeyJobToNeverCreated();

            return _backgroundJobService.PushJobToStart(request);
        }

        /// <summary>
        /// CheckSuccess starts true only when no BMR content is absent. Targets are looked up only
        /// when a recovery partition exists and that first check passed. Without a recovery
        /// partition, the result keeps the content outcome and no target list is filled in.
        /// </summary>
        public BmrUsbKeyPrerequisitesCheckResult CheckPrerequisites()
        {
            var prerequisitesCheckResult = new BmrUsbKeyPrerequisitesCheckResult();

            var absentBmrContents = _rasrContentHelper.GetAbsentBmrContent();
            prerequisitesCheckResult.RequiredComponents.AddRange(absentBmrContents);

            prerequisitesCheckResult.CheckSuccess = !prerequisitesCheckResult.RequiredComponents.Any();

            var recoveryPartition = _rasrContentHelper.FindRecoveryPartition();
            if (recoveryPartition != null)
            {
                _rasrContentHelper.PerformPartitionActionWithMountPoint(recoveryPartition,
                    recoveryAccessPath =>
                    {
                        if (prerequisitesCheckResult.CheckSuccess)
                        {
                            // GetValidUsbTargets finds and mounts the recovery partition again on
                            // its own, inside this already mounted callback.
                            var validationResult = GetValidUsbTargets();

                            prerequisitesCheckResult.ValidUsbTargets = validationResult.ValidUsbTargets;
                            prerequisitesCheckResult.MinimalRequiredSizeInBytes = validationResult.MinimalRequiredUsbSizeInBytes;

                            bool createUsbKeyJobActive =
                                _backgroundJobService.BackgroundJobsProvider.ActiveJobs
                                    .Any(x => x.JobType == BackgroundJobType.CreateBmrUsbKey);

                            // With all content present, no valid target and a CreateBmrUsbKey job
                            // running, this stays true. The same case with no job running turns it
                            // false.
                            prerequisitesCheckResult.CheckSuccess =
                                prerequisitesCheckResult.CheckSuccess
                                    && ((validationResult.ValidUsbTargets.Any() || createUsbKeyJobActive));
                        }
                    });
            }

            return prerequisitesCheckResult;
        }

        public CreateBmrUsbKeyDetails ObtainBmrUsbKeyDetails()
        {
            var details = ReadConfiguration();
            if (details.State == CreateBmrUsbKeyState.Running)
            {
                // USB Key creation job does not work in this case
                // It is necessary to set state to NeverCreated
                // unless process was interrupted by appliance restart

                bool createUsbKeyJobActive =
                    _backgroundJobService.BackgroundJobsProvider.ActiveJobs.Any(
                        job => job.JobType == BackgroundJobType.CreateBmrUsbKey);

                if (!createUsbKeyJobActive)
                {
                    SetCreateUsbKeyJobToNeverCreated();
                    // Re-read so the caller gets the NeverCreated state just written rather than
                    // the stale Running copy.
                    details = ReadConfiguration();
                }
            }

            return details;
        }

        /// <summary>
        /// The value returned by the re-read is discarded. Only reading it back matters here.
        /// </summary>
        public void UpdateBmrUsbKeyDetails(CreateBmrUsbKeyDetails details)
        {
            // Update configuration in storage
            WriteConfiguration(details);

            // Reload configuration in service, to verify if configuration was
            // successfully updated (i.e. no corrupted by external process)
            ReadConfiguration();
        }

        #region Private methods

        /// <summary>
        /// Returns a size of zero and an empty collection when no recovery partition is found.
        /// Otherwise both fields are set inside the mount callback, which works out the content to
        /// copy from the mounted path and its total size.
        /// </summary>
        private UsbTargetValidationResult GetValidUsbTargets()
        {
            var usbValidationResult = new UsbTargetValidationResult();

            var recoveryPartition = _rasrContentHelper.FindRecoveryPartition();
            if (recoveryPartition == null)
            {
                _logger.Trace("Failed to get valid USB targets: recovery partition was not detected on this environment");

                usbValidationResult.MinimalRequiredUsbSizeInBytes = 0;
                usbValidationResult.ValidUsbTargets = new UsbTargetCollection();

                return usbValidationResult;
            }

            _rasrContentHelper.PerformPartitionActionWithMountPoint(recoveryPartition,
                recoveryPartitionAccessPath =>
                {
                    var usbTargets = new UsbTargetCollection();

                    var contentsFullPaths = _rasrContentHelper.CalculateContentToCopy(string.Empty, recoveryPartitionAccessPath);
                    ulong sizeToCopy = _rasrContentHelper.CalculateSizeToCopy(contentsFullPaths.Keys);

                    // The unsigned byte total is cast to long for the result.
                    usbValidationResult.MinimalRequiredUsbSizeInBytes = (long)sizeToCopy;
                    // The empty collection is attached before the loop, and the loop below fills
                    // this same instance.
                    usbValidationResult.ValidUsbTargets = usbTargets;

                    // The size test is strict. With 8,000,000,000 bytes to copy, a disk of exactly
                    // 8,000,000,000 bytes is left out, while one a byte larger is kept.
                    IEnumerable<IMsftDisk> validDisks =
                        _msftStorageObjectsProvider.GetAllDisks()
                            .Where(x => x.BusType == DiskBusType.Usb
                                && x.Size > sizeToCopy
                                && !x.Model.Equals(IdsdmCardModelName,
                                    StringComparison.OrdinalIgnoreCase));

                    foreach (var disk in validDisks)
                    {
                        IMsftPartition firstPartition = null;
                        IMsftVolume volume = null;
                        var mountPoint = ApplianceLocalization.NotAvailable;

                        // Per the catch below, a disk with no partitions throws MsftException
                        // here. It is still listed, with the access path and label both shown as
                        // NotAvailable.
                        try
                        {
                            firstPartition = disk.GetFirstPartition();
                        }
                        catch (MsftException)
                        {
                            // no partitions exist
                        }

                        if (firstPartition != null)
                        {
                            volume = firstPartition.GetVolume();

                            // Paths starting with two backslashes, such as volume GUID paths, are
                            // skipped, so the first drive letter or folder mount is shown.
                            // NotAvailable is used when none exists.
                            mountPoint = firstPartition.AccessPaths.FirstOrDefault(x => !x.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
                                ?? ApplianceLocalization.NotAvailable;
                        }

                        usbTargets.Add(
                            new UsbTarget
                            {
                                DiskNumber = disk.DiskNumber.ToString(CultureInfo.InvariantCulture),
                                Size = (long)disk.Size,
                                Manufacturer = disk.FriendlyName,
                                AccessPath = mountPoint,
                                Label = (volume == null) ? ApplianceLocalization.NotAvailable : volume.FileSystemLabel
                            });
                    }
                });

            return usbValidationResult;
        }

        /// <summary>
        /// Writes fresh details holding the same values as CreateDefaultConfiguration, clearing the
        /// step, display and error text.
        /// </summary>
        private void SetCreateUsbKeyJobToNeverCreated()
        {
            var details = new CreateBmrUsbKeyDetails
            {
                CurrentStep = null,
                State = CreateBmrUsbKeyState.NeverCreated,
                DisplayString = null,
                ErrorString = null
            };

            WriteConfiguration(details);
        }

        #endregion

        #region Overrides of Service

        /// <summary>
        /// Stored changes need no side effects; the details are only read back by the methods
        /// above.
        /// </summary>
        protected override void ApplyConfiguration(CreateBmrUsbKeyDetails oldConfiguration, CreateBmrUsbKeyDetails newConfiguration)
        {
            // Nothing to apply
        }

        /// <summary>
        /// Used when no stored configuration exists, so a new appliance reports NeverCreated.
        /// </summary>
        protected override CreateBmrUsbKeyDetails CreateDefaultConfiguration()
        {
            return new CreateBmrUsbKeyDetails
            {
                CurrentStep = null,
                DisplayString = null,
                ErrorString = null,
                State = CreateBmrUsbKeyState.NeverCreated
            };
        }

        #endregion

        /// <summary>
        /// Carries the target list and the minimum size out of the mount callback in
        /// GetValidUsbTargets.
        /// </summary>
        private sealed class UsbTargetValidationResult
        {
            public UsbTargetCollection ValidUsbTargets { get; set; }

            public long MinimalRequiredUsbSizeInBytes { get; set; }
        }

    }
}
