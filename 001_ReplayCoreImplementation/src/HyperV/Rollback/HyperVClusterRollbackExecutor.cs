/*
 * Rolls back shared virtual disks and volumes on a Hyper-V cluster, one owning virtual machine at
 * a time. StartRollback asks the cluster agent which machines own the requested devices and starts
 * the first owner. Each poll of GetRollbackMountDismountStatus starts the next owner once the
 * current one reports finished, and keeps the status looking as if it is still running until no
 * devices remain. Statuses from owners that have already finished are kept and merged into every
 * later status. InitRollback must run before StartRollback, and FinalizeRollback finalizes every
 * client that was started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;

using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.HyperV.Rollback
{
    public class HyperVClusterRollbackExecutor
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Passed to the InitRollback call of every virtual machine client this executor starts.
        /// </summary>
        private CancellationToken _cancellationToken;

        /// <summary>
        /// Master copy of the job request; each owner gets a clone cut down to that owner's own
        /// devices.
        /// </summary>
        private RollbackJobRequest _rollbackRequest;

        private StartRollbackRequest _startRollbackRequest;

        private HyperVClusterAgent _clusterAgent;

        /// <summary>
        /// Queue of device GuidNames not yet handed to an owner; FillDevicesForDeviceOwner removes
        /// entries and CancelRollback empties it.
        /// </summary>
        private List<string> _devicesToRollback;

        private List<HyperVSharedVirtualDiskOwnerInfo> _deviceOwners;

        /// <summary>
        /// Client of the owner now restoring; status and cancel calls go only to this client.
        /// </summary>
        private Contracts.HyperV.Agents.IHyperVVirtualMachineAgentClient _virtualMachineClient;

        /// <summary>
        /// Every client that has been started, in start order, so that finalization reaches all of
        /// them.
        /// </summary>
        private List<Contracts.HyperV.Agents.IHyperVVirtualMachineAgentClient> _virtualMachineClientsForFinalize = new List<Contracts.HyperV.Agents.IHyperVVirtualMachineAgentClient>();

        /// <summary>
        /// Statuses from owners that finished before the current one.
        /// </summary>
        private List<VolumeRollbackStatus> _volumeRollbackStatuses = new List<VolumeRollbackStatus>();

        private List<DiskRollbackStatus> _diskRollbackStatuses = new List<DiskRollbackStatus>();

        public HyperVClusterRollbackExecutor(HyperVClusterAgent clusterAgent)
        {
            _clusterAgent = clusterAgent;
        }

        public void InitRollback(RollbackJobRequest rollbackRequest, CancellationToken cancellationToken)
        {
            // Cloned so that later changes the caller makes to its request do not reach this
            // executor.
            _rollbackRequest = DataContractCloning.Clone(rollbackRequest);
            _cancellationToken = cancellationToken;
        }

        public void StartRollback(StartRollbackRequest startRollbackRequest)
        {
            var allDevices = startRollbackRequest.Volumes.Select(x => x.VolumeName).ToList();
            var disks = startRollbackRequest.Disks.Select(x => x.DiskName).ToList();
            // Disks join the list as a VolumeName holding only the GuidName, so owner lookup and
            // the queue treat volumes and disks the same way; volumes A and B plus disk C give the
            // queue A, B, C.
            disks.ForEach(disk => allDevices.Add(new VolumeName { GuidName = disk.GuidName }));

            // Owner information is fetched once and reused for every later choice of owner.
            _deviceOwners = _clusterAgent.GetSharedDisksOwnerInfos(allDevices).ToList();
            _devicesToRollback = allDevices.Select(x => x.GuidName).ToList();
            _startRollbackRequest = DataContractCloning.Clone(startRollbackRequest);

            _logger.Debug("Starting Hyper-V cluster rollback for shared devices {0}", string.Join(", ", _devicesToRollback));
            StartRollbackForNextDeviceOwner();
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Property not appropriate - external call")]
        public RollbackMountDismountStatus GetRollbackMountDismountStatus()
        {
            // Needs StartRollback to have run first, because that is where _virtualMachineClient
            // is set.
            RollbackMountDismountStatus status = _virtualMachineClient.GetRollbackMountDismountStatus();

            bool rollbackHasFinished = (status.RollbackStatus != null) && status.RollbackStatus.IsFinished;
            bool startedRollbackForNextDeviceOwner = false;
            if (rollbackHasFinished)
            {
                // Starting the next owner replaces _virtualMachineClient, but the status object
                // already in hand still belongs to the owner that just finished.
                startedRollbackForNextDeviceOwner = StartRollbackForNextDeviceOwner();
            }

            // When one owner finishes and another starts, the finished owner's statuses are saved
            // and the status is switched back to running so the caller keeps polling; when no
            // owner is left, the finished status is passed on unchanged.
            if (rollbackHasFinished && startedRollbackForNextDeviceOwner)
            {
                _volumeRollbackStatuses.AddRange(status.RollbackStatus.VolumeStatuses);
                _diskRollbackStatuses.AddRange(status.RollbackStatus.DiskStatuses);

                _logger.Debug("Rollback status for Hyper-V cluster {0} has been finished", _clusterAgent.DisplayName);
                status.RollbackStatus.IsFinished = false;
                status.RollbackStatus.IsRunning = true;
            }

            // Adds the statuses of earlier owners, so the caller sees every device and not only
            // the current owner's.
            FillRollbackStatusesForPreviousDevices(status);

            return status;
        }

        public void CancelRollback()
        {
            // The owner now restoring is cancelled, and no later owner is started.
            _devicesToRollback.Clear();
            _virtualMachineClient.CancelRollback();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All caught exceptions are rethrown after rollback finalized.")]
        public void FinalizeRollback()
        {
            // Every client is finalized even if an earlier one throws; all failures are collected
            // and thrown together as one AggregateException.
            var exceptions = new List<Exception>();
            _virtualMachineClientsForFinalize.ForEach(
                client =>
                    {
                        try
                        {
                            client.FinalizeRollback();
                        }
                        catch (Exception e)
                        {
                            _logger.WarnException(e, "Error finalize rollback for {0}", client.AgentDescriptor.DisplayName);
                            exceptions.Add(e);
                        }
                    });

            if (exceptions.Count > 0)
            {
                throw new AggregateException(exceptions);
            }
        }

        private bool StartRollbackForNextDeviceOwner()
        {
            if (_devicesToRollback.Count == 0)
            {
                _logger.Debug("All devices has been restored");
                // Returning false tells the polling path that the whole cluster rollback is done.
                return false;
            }

            var deviceGuidName = _devicesToRollback.First();
            // Among the owners that list the first queued device, protected owners come first,
            // then the owner holding the most devices. For example, if protected X holds 1 device
            // and unprotected Y holds 3, X is chosen.
            var deviceOwner = _deviceOwners
                .Where(x => x.DeviceAsVolumes.Any(y => y.GuidName == deviceGuidName))
                .OrderByDescending(x => x.IsProtected)
                .ThenByDescending(x => x.DeviceAsVolumes.Count)
                .FirstOrDefault();

            if (deviceOwner == null)
            {
                // Thrown when no owner information lists the device, and the rollback stops there.
                throw new RollbackException(SafeFormatter.Format(CultureInfo.InvariantCulture, "Cannot find owner for the '{0}'", deviceGuidName));
            }

            // Clones keep the master requests whole for the owners that come later.
            RollbackJobRequest rollbackRequest = DataContractCloning.Clone(_rollbackRequest);
            StartRollbackRequest startRollbackRequest = DataContractCloning.Clone(_startRollbackRequest);
            FillDevicesForDeviceOwner(deviceOwner, rollbackRequest, startRollbackRequest);

            // The client joins the finalize list before InitRollback, so it is still finalized if
            // initializing or starting throws.
            _virtualMachineClient = _clusterAgent.GetHyperVVirtualMachineAgentClient(deviceOwner.VirtualMachineAgentId);
            _virtualMachineClientsForFinalize.Add(_virtualMachineClient);
            _virtualMachineClient.InitRollback(rollbackRequest, _cancellationToken);
            _virtualMachineClient.StartRollback(startRollbackRequest);

            _logger.Debug(
                "Starting rollback on '{0}' for devices {1}",
                _virtualMachineClient.AgentDescriptor.DisplayName,
                string.Join(", ", deviceOwner.DeviceAsVolumes.Select(x => x.DisplayName)));
            return true;
        }

        private void FillDevicesForDeviceOwner(
            HyperVSharedVirtualDiskOwnerInfo deviceOwner,
            RollbackJobRequest rollbackRequest,
            StartRollbackRequest startRollbackRequest)
        {
            // The clones arrive with every device; clearing them leaves room for only this owner's
            // devices.
            rollbackRequest.SourceTargetDisksMap.Clear();
            rollbackRequest.SourceTargetVolumesMap.Clear();
            startRollbackRequest.Volumes.Clear();
            startRollbackRequest.Disks.Clear();

            deviceOwner.DeviceAsVolumes.ForEach(device =>
            {
                // Each device the owner holds leaves the queue, so no later owner restores it a
                // second time; removing a GuidName that is not in the queue changes nothing.
                _devicesToRollback.Remove(device.GuidName);
                // Specifications are looked up in the master request, because the clone's lists
                // were just cleared.
                VolumeRollbackSpecification volumeRollback = _startRollbackRequest.Volumes.FirstOrDefault(v => v.VolumeName.GuidName == device.GuidName);
                if (volumeRollback != null)
                {
                    startRollbackRequest.Volumes.Add(volumeRollback);
                }

                DiskRollbackSpecification diskRollback = _startRollbackRequest.Disks.FirstOrDefault(d => d.DiskName.GuidName == device.GuidName);
                if (diskRollback != null)
                {
                    startRollbackRequest.Disks.Add(diskRollback);
                }

                var sourceTargetVolumeEntry = _rollbackRequest.SourceTargetVolumesMap.FirstOrDefault(v => v.Value.GuidName == device.GuidName);
                // FirstOrDefault over the map's key/value pairs gives a default pair with a null
                // Key when nothing matches, and this check skips that pair.
                if (!string.IsNullOrEmpty(sourceTargetVolumeEntry.Key))
                {
                    rollbackRequest.SourceTargetVolumesMap.Add(sourceTargetVolumeEntry.Key, sourceTargetVolumeEntry.Value);
                }

                var sourceTargetDiskEntry = _rollbackRequest.SourceTargetDisksMap.FirstOrDefault(d => d.Value.GuidName == device.GuidName);
                if (!string.IsNullOrEmpty(sourceTargetDiskEntry.Key))
                {
                    rollbackRequest.SourceTargetDisksMap.Add(sourceTargetDiskEntry.Key, sourceTargetDiskEntry.Value);
                }
            });
        }

        private void FillRollbackStatusesForPreviousDevices(RollbackMountDismountStatus status)
        {
            // Without a rollback status there is nothing to merge into.
            if (status.RollbackStatus == null)
            {
                return;
            }

            foreach (var volumeRollbackStatus in _volumeRollbackStatuses)
            {
                // A saved status is added only when the current status has no entry with that
                // GuidName, so the current owner's entry wins and no device is listed twice.
                if (status.RollbackStatus.VolumeStatuses.All(v => v.Volume.GuidName != volumeRollbackStatus.Volume.GuidName))
                {
                    status.RollbackStatus.VolumeStatuses.Add(volumeRollbackStatus);
                }
            }

            foreach (var diskRollbackStatus in _diskRollbackStatuses)
            {
                if (status.RollbackStatus.DiskStatuses.All(v => v.Disk.GuidName != diskRollbackStatus.Disk.GuidName))
                {
                    status.RollbackStatus.DiskStatuses.Add(diskRollbackStatus);
                }
            }
        }
    }
}
