/*
 * Coordinates rollback of a virtual machine's requested volumes and disks: Start powers the VM
 * off, prepares it for restore, builds one executor per volume and per disk, and launches them as
 * tasks. Finish, run after all tasks end or when starting fails, ends the restore session, moves
 * the VM's epoch forward and powers the VM on if Shutdown asked for that. A
 * CancellationTokenSource exists only from StartInternal until Finish, and its token is shared by
 * Cancel, task startup and each executor's device access. GetRollbackStatus combines each
 * executor's status with the runner's own finished flag and failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Logging;
using Replay.Localization.Base.Contracts;
using WCFClientBase;

namespace Replay.Core.Implementation.VSphere.Rollback
{
    /// <summary>
    /// Executes recovery for the specified EsdVirtualMachine to a specified point in time
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
         Justification = "CancellationTokenSource is not leaking and disposed during finish")]
    public class EsxRollbackRunner
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly StartRollbackRequest _rollbackRequest;
        private readonly AgentDescriptor _agentDescriptor;
        private readonly IEsxVirtualMachineClient _virtualMachine;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        /// <summary>
        /// Filled by StartInternal in creation order, volumes first and disks after; in sequential
        /// mode that is also the run order.
        /// </summary>
        private readonly List<EsxBaseRollbackExecutor> _devicesRollbacks = new List<EsxBaseRollbackExecutor>();
        /// <summary>
        /// True gives one task per physical disk's volume group and one per whole disk; false gives
        /// a single task that runs every executor in turn.
        /// </summary>
        private readonly bool _isParallelDiskRollback;
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Shutdown's return value; it decides whether Finish powers the VM on.
        /// </summary>
        private bool _isNeedToPowerOnVirtualMachine;

        public EsxRollbackRunner(
            StartRollbackRequest startRollbackRequest, AgentDescriptor agentDescriptor, IEsxVirtualMachineClient virtualMachine,
            IRecoveryPointsProvider recoveryPointsProvider,
            bool isParallelDiskRollback)
        {
            _rollbackRequest = startRollbackRequest;
            _agentDescriptor = agentDescriptor;
            _virtualMachine = virtualMachine;
            _recoveryPointsProvider = recoveryPointsProvider;
            _isParallelDiskRollback = isParallelDiskRollback;
        }

        public bool IsFinished { get; private set; }
        public ServerError FailureReason { get; private set; }

        /// <summary>
        /// Runs Finish, marks the runner finished and stores the failure before rethrowing, because
        /// the continuation that calls Finish is never set up when starting fails.
        /// </summary>
        public void Start()
        {
            try
            {
                StartInternal();
            }
            catch (Exception ex)
            {
                // A non-null source means StartInternal got past creating it, so Finish ends the
                // restore session and may power the VM back on.
                if (_cancellationTokenSource != null)
                {
                    Finish();
                }
                IsFinished = true;
                FailureReason = new ServerError(ex);
                _logger.ErrorException(ex, "Rollback failed to start for the Virtual Machine Agent {0}", _agentDescriptor.Id);
                throw;
            }
        }

        public void Cancel()
        {
            // Only has an effect between Start and Finish. Before Start and after Finish the source
            // is null.
            var source = _cancellationTokenSource;
            if (source == null)
            {
                return;
            }
            try
            {
                source.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Not a property")]
        public RollbackStatus GetRollbackStatus()
        {
            var rollbackStatus = new RollbackStatus();
            foreach (var executor in _devicesRollbacks)
            {
                // Executors are told apart by type; anything that is not a disk executor is
                // treated as a volume executor.
                if (executor is EsxDiskRollbackExecutor)
                {
                    rollbackStatus.DiskStatuses.Add(executor.GetRollbackStatus() as DiskRollbackStatus);
                }
                else
                {
                    rollbackStatus.VolumeStatuses.Add(executor.GetRollbackStatus() as VolumeRollbackStatus);
                }
            }

            rollbackStatus.IsFinished = IsFinished;
            rollbackStatus.IsRunning = !rollbackStatus.IsFinished;
            rollbackStatus.FailureReason = FailureReason;
            // Volume statuses take the runner's finished and running flags in place of their own,
            // while disk statuses keep what their executors report.
            rollbackStatus.VolumeStatuses.ForEach(vs =>
            {
                vs.IsFinished = rollbackStatus.IsFinished;
                vs.IsRunning = rollbackStatus.IsRunning;
            });
            return rollbackStatus;
        }

        private void StartInternal()
        {
            _logger.Debug("Power off Virtual Machine Agent {0}", _agentDescriptor.Id);

            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;

            _isNeedToPowerOnVirtualMachine = _virtualMachine.Shutdown(_cancellationToken);

            _virtualMachine.PrepareForBackupOrRestore(_rollbackRequest.NetworkTimeout, _rollbackRequest.NetworkTimeout,
                ShadowCopyType.FilesSystem, _cancellationToken);

            // GroupBy is deferred, so ReadDiskNumber runs inside the loop below; a volume whose
            // metadata can't be read throws AgentIsOfflineException out of Start.
            var disksVolumesToRestore = _rollbackRequest.Volumes.GroupBy(ReadDiskNumber);

            var tasks = new List<Task>();
            foreach (var diskVolumesToRestore in disksVolumesToRestore)
            {
                var restoreQueue = diskVolumesToRestore;

                var restorePlainVolumes = new List<EsxVolumeRollbackExecutor>();

                foreach (var volume in restoreQueue)
                {
                    _logger.Debug("Staring rollback for volume {0} on the Virtual Machine Agent {1}", volume.VolumeName.DisplayName, _agentDescriptor.Id);

                    var volumeRollbackExecutor = new EsxVolumeRollbackExecutor(volume, _agentDescriptor, _virtualMachine,
                        _recoveryPointsProvider, _cancellationToken);

                    _devicesRollbacks.Add(volumeRollbackExecutor);
                    restorePlainVolumes.Add(volumeRollbackExecutor);
                }
                // In parallel mode the volumes of one physical disk run one after another in a
                // single task, while different disks proceed concurrently.
                if (_isParallelDiskRollback)
                {
                    tasks.Add(StartRollback(restorePlainVolumes));
                }
            }

            foreach (var disk in _rollbackRequest.Disks)
            {
                _logger.Debug("Staring rollback for disk {0} on the Virtual Machine Agent {1}", disk.DiskName.Name, _agentDescriptor.Id);
                var diskInjectorRollbackExecutor = new EsxDiskRollbackExecutor(disk, _agentDescriptor, _virtualMachine,
                    _recoveryPointsProvider, _cancellationToken);

                _devicesRollbacks.Add(diskInjectorRollbackExecutor);

                // Each whole disk gets its own task in parallel mode.
                if (_isParallelDiskRollback)
                {
                    tasks.Add(StartRollback(new List<EsxDiskRollbackExecutor> { diskInjectorRollbackExecutor }));
                }
            }

            // Sequential mode: one task walks all executors, volumes before disks.
            if (!_isParallelDiskRollback)
            {
                tasks.Add(StartRollback(_devicesRollbacks));
            }

            // The continuation runs once every task has completed, including faulted or cancelled
            // ones, and calls Finish.
            Task.Factory.ContinueWhenAll(tasks.ToArray(), antecedents => Finish()).IgnoreExceptions();
        }

        /// <summary>
        /// Maps a volume to its physical disk number using the VM's volume metadata; null metadata
        /// is reported as AgentIsOfflineException.
        /// </summary>
        private uint ReadDiskNumber(VolumeRollbackSpecification volume)
        {
            var metadata = _virtualMachine.ReadVolumeMetadata(volume.VolumeName, _cancellationToken);

            if (metadata == null)
            {
                throw new AgentIsOfflineException(
                      SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.UnableToReadVolumeMetadata,
                      volume.VolumeName));
            }

            return metadata.DiskNumber;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Exceptions are stored in the failure reason and passed to the job")]
        private void Finish()
        {
            // Makes repeat calls do nothing once IsFinished is set.
            if (IsFinished)
            {
                _logger.Trace("Rollback already finished");
                return;
            }

            try
            {
                _virtualMachine.EndBackupOrRestore(_cancellationToken, TimeSpan.Zero, false);

                // Advances the VM's epoch by 100 after the restore, so epoch 42 becomes 142.
                var currentEpoch = _virtualMachine.GetEpoch();
                var futureEpoch = currentEpoch + 100;
                _virtualMachine.SetEpoch(futureEpoch);

                if (_isNeedToPowerOnVirtualMachine)
                {
                    _virtualMachine.StartPowerOn();
                }

                _logger.Debug("Rollback finished for the Virtual Machine Agent {0}", _agentDescriptor.Id);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Rollback finished with error for the Virtual Machine Agent {0}", _agentDescriptor.Id);
                FailureReason = new ServerError(ex);
            }
            finally
            {
                // IsFinished is set even when ending the session fails, and the source is disposed
                // and nulled so a later Cancel returns at once.
                IsFinished = true;
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private Task StartRollback(IEnumerable<EsxBaseRollbackExecutor> rollbackTargets)
        {
            // Because the token is passed in, a task cancelled before it is scheduled never runs
            // its executors.
            return Task.Factory.StartNew(() => Rollback(rollbackTargets), _cancellationToken).IgnoreExceptions();
        }

        private void Rollback(IEnumerable<EsxBaseRollbackExecutor> rollbackTargets)
        {
            foreach (var rollbackTarget in rollbackTargets)
            {
                // Checked before each executor, not during one; since an executor's Rollback
                // catches its own errors, cancellation is what stops the loop, leaving later
                // executors' own statuses as they were constructed.
                _cancellationToken.ThrowIfCancellationRequested();

                rollbackTarget.Rollback();
            }
        }
    }
}
