/*
 * Base class for push-install deploy executors. It keeps a progress value per deploy action,
 * merges them into one overall percentage, records each status and raises StatusUpdated. It also
 * adjusts the deploy action flags, polls a remote Linux agent service and agent reachability with
 * a timeout, and registers or re-pairs the agent in the core. DeployParameters must be assigned
 * and InitializeProgress called before UpdateStatus, because UpdateStatus reads both. Dispose
 * releases the reboot wait handle and the status list.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Common.SSHClient;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.PushInstall;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.PushInstall
{
    /// <summary>
    /// Derived executors override Deploy and use the protected helpers; UpdateStatus is public so
    /// progress reports can be fed in from outside.
    /// </summary>
    public abstract class DeployExecutorBase : IDeployExecutor
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Upper bound for a single action's progress; reaching it marks that action as finished.
        /// </summary>
        protected const Int32 MaxProgressValue = 100;
        /// <summary>
        /// Poll interval in milliseconds (5 s) for both wait loops; it also sets how long
        /// cancellation can take to be noticed.
        /// </summary>
        protected const Int32 WaitingTimeout = 5 * 1000;

        private readonly IPushInstallService _pushInstallService;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IAgentsService _agentsService;

        protected DeployExecutorBase(IPushInstallService pushInstallService, IWhiteLabelingService whiteLabelingService,
            IAgentsService agentsService)
        {
            _pushInstallService = pushInstallService;
            _whiteLabelingService = whiteLabelingService;
            _agentsService = agentsService;
            // Read once at construction; bounds how long WaitingForAgentServiceOnline and
            // WaitingForReachableAgent keep polling.
            ReceivedTimeout = pushInstallService.ReadConfiguration().FailedReceiveTimeout;
            // Starts unset; UpdateStatus sets it when the reboot-waiting action completes.
            RebootWaitHandle = new ManualResetEventSlim();
            DeployStatuses = new ConcurrentList<DeployStatus>();
        }

        public event EventHandler<DeployStatusEventArgs> StatusUpdated;

        /// <summary>
        /// Must be assigned before UpdateStatus or VerifyNeedToPerformDeployAction runs, as both
        /// read its DeployAction flags.
        /// </summary>
        protected DeployParameters DeployParameters { get; set; }

        // Because we will dispose it later by deploy confirm (agent installation)
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "I don't think so")]
        protected ConcurrentList<DeployStatus> DeployStatuses { get; set; }

        /// <summary>
        /// Set once by UpdateStatus and never reset here; nulled by Dispose.
        /// </summary>
        protected ManualResetEventSlim RebootWaitHandle { get; set; }

        protected TimeSpan ReceivedTimeout { get; set; }

        // Because we can't modificate value by accessing intead of using Try*** methods. Removing old progress and just adding new will increase allocations and delay. We will then recalculate global progress anyway.
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "No they shouldn't")]
        protected ConcurrentDictionary<DeployAction, Int32> ProgressProcess { get; set; }

        /// <summary>
        /// Latched to true by the first RebootRequired message and never cleared in this class.
        /// </summary>
        protected Boolean IsRebootFlagReceived { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void UpdateStatus(DeployStatus newStatus)
        {
            // The reboot flag latches on message type alone, whatever progress the message
            // carries.
            if (newStatus.MessageType == InstallMessageType.RebootRequired)
            {
                IsRebootFlagReceived = true;
            }
            // The check uses the raw progress before clamping, so a report of 120 does not set the
            // handle even though it is stored as 100.
            if (!RebootWaitHandle.IsSet &&
                DeployParameters.DeployAction.HasFlag(DeployAction.WaitingRebootToComplete) &&
                newStatus.Progress == MaxProgressValue)
            {
                RebootWaitHandle.Set();
            }

            // Firstly calibrate to max value
            var progress = newStatus.Progress > MaxProgressValue
                ? MaxProgressValue
                : newStatus.Progress;

            // And update just like other
            ProgressProcess[newStatus.DeployAction] = progress;

            // Common work
            progress = ProgressProcess.Values.Sum(x => x) / (ProgressProcess.Count - 1);

            // The recorded and published status carries the overall progress, not the per-action
            // value that was passed in.
            var status = new DeployStatus
            {
                DeployAction = newStatus.DeployAction,
                LastReceiveTime = newStatus.LastReceiveTime,
                Message = newStatus.Message,
                MessageType = newStatus.MessageType,
                Progress = progress
            };

            // Kept in DeployStatuses as a history of every update.
            DeployStatuses.Add(status);

            OnStatusUpdated(status);
        }

        /// <summary>
        ///     The actual code of deployment.
        /// </summary>
        /// <param name="parameters">The deployment parameters.</param>
        public virtual void Deploy(DeployParameters parameters)
        {
        }

        protected void OnStatusUpdated(DeployStatus status)
        {
            // Handlers run synchronously on the thread that called UpdateStatus.
            StatusUpdated?.Invoke(this, new DeployStatusEventArgs(status));
        }

        /// <summary>
        /// Replaces any earlier dictionary, so every progress value restarts at zero.
        /// </summary>
        protected void InitializeProgress(DeployAction value)
        {
            ProgressProcess = new ConcurrentDictionary<DeployAction, Int32>();

            var actions = Enum.GetValues(typeof(DeployAction));

            foreach (DeployAction action in actions)
            {
                // HasFlag is true for any zero-valued enum member, so such a member, if
                // DeployAction has one, is always added too.
                if (value.HasFlag(action))
                {
                    ProgressProcess.TryAdd(action, 0);
                }
            }
        }

        /// <summary>
        /// Brings the flags into line with what the service reports: it adds or removes
        /// RemoveOldAgentProduct, then adds WaitingRebootToComplete when registration follows an
        /// install or removal. Example: RegisterAgentInCore | InstallNewAgentProduct gains
        /// WaitingRebootToComplete.
        /// </summary>
        protected void VerifyNeedToPerformDeployAction()
        {
            // The service is asked again in the second check, so it may be called twice.
            if (_pushInstallService.IsRemoveAgentProductRequired(DeployParameters.RemoveProductId, DeployParameters.InstalledProductVersion) &&
                !DeployParameters.DeployAction.HasFlag(DeployAction.RemoveOldAgentProduct))
            {
                _logger.Debug("Need to uninstall product with id '{0}', add '{1}' to deploy actions",
                    DeployParameters.RemoveProductId, DeployAction.RemoveOldAgentProduct.ToString());
                DeployParameters.DeployAction |= DeployAction.RemoveOldAgentProduct;
            }
            if (DeployParameters.DeployAction.HasFlag(DeployAction.RemoveOldAgentProduct) &&
                !_pushInstallService.IsRemoveAgentProductRequired(DeployParameters.RemoveProductId, DeployParameters.InstalledProductVersion))
            {
                _logger.Debug("No need to uninstall product with id '{0}', remove '{1}' from deploy actions",
                    DeployParameters.RemoveProductId, DeployAction.RemoveOldAgentProduct.ToString());
                DeployParameters.DeployAction &= ~DeployAction.RemoveOldAgentProduct;
            }
            // Runs after the removal flag is settled, so a removal just added here also triggers
            // the reboot wait.
            if (DeployParameters.DeployAction.HasFlag(DeployAction.RegisterAgentInCore) &&
                (DeployParameters.DeployAction.HasFlag(DeployAction.InstallNewAgentProduct) || DeployParameters.DeployAction.HasFlag(DeployAction.RemoveOldAgentProduct)) &&
                !DeployParameters.DeployAction.HasFlag(DeployAction.WaitingRebootToComplete))
            {
                _logger.Debug("Need to wait machine if reboot needed, add '{0}' to deploy actions", DeployAction.WaitingRebootToComplete.ToString());
                DeployParameters.DeployAction |= DeployAction.WaitingRebootToComplete;
            }
        }

        /// <summary>
        /// Starts the agent service, then checks every 5 s whether it is running, throwing
        /// DeployException once ReceivedTimeout has passed. The first check happens only after the
        /// first full wait.
        /// </summary>
        protected void WaitingForAgentServiceOnline(IRemoteLinuxMachine remote, CancellationToken token)
        {
            _logger.Info("Waiting for agent service will be online");

            var start = DateTime.UtcNow;

            remote.ServiceManager.StartService(_whiteLabelingService.WhiteLabelingInfo.AgentServiceNameLinux);
            // WaitOne returns true when the token is cancelled, which ends the loop; the throw
            // after the loop then reports the cancellation.
            while (!token.WaitHandle.WaitOne(WaitingTimeout))
            {
                token.ThrowIfCancellationRequested();

                if (remote.ServiceManager.CheckIfServiceRunning(_whiteLabelingService.WhiteLabelingInfo.AgentServiceNameLinux))
                {
                    _logger.Info("Agent is online");
                    break;
                }

                // Checked after the running test, so a service that comes up on the last poll
                // still succeeds. With a 60 s timeout this gives about 12 polls.
                if (DateTime.UtcNow - start >= ReceivedTimeout)
                {
                    _logger.Error("Waiting for agent service will be online timeout.");
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.WaitingTimeout));
                }
            }

            token.ThrowIfCancellationRequested();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Ok")]
        protected Guid WaitingForReachableAgent(IAgentClient client, CancellationToken token)
        {
            _logger.Info("Waiting for agent service will be reachable");

            var id = Guid.Empty;
            var start = DateTime.UtcNow;
            while (!token.WaitHandle.WaitOne(WaitingTimeout))
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    // The token is passed on, so a cancelled connect lands in the catch and is
                    // picked up by the next loop check.
                    id = client.VerifyConnect(token);
                    if (id != Guid.Empty)
                    {
                        _logger.Info("Agent is reachable");
                        break;
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                if (DateTime.UtcNow - start >= ReceivedTimeout)
                {
                    _logger.Error("Agent reachable timeout.");
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.WaitingTimeout));
                }
            }

            token.ThrowIfCancellationRequested();

            return id;
        }

        /// <summary>
        /// Reports RegisterAgentInCore at 0 and then at 100, and between the two either creates and
        /// adds a new protected agent or re-pairs an existing one.
        /// </summary>
        protected void ProtectAgent(DeployParameters parameters, CancellationToken token)
        {
            _logger.Info("Protecting agent {0} after deploy", parameters.HostName);

            UpdateStatus(new DeployStatus
            {
                DeployAction = DeployAction.RegisterAgentInCore,
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.Ok,
                Progress = 0,
                Message = PushInstallLocalization.ProtectingRemoteMachine
            });

            IProtectedAgent agent = null;
            // A missing AgentId leaves agent null, which selects the create path below.
            if (_agentsService.AgentsProvider.ProtectedAgents.ContainsKey(parameters.AgentId))
            {
                agent = _agentsService.AgentsProvider.ProtectedAgents[parameters.AgentId];
            }

            // Built in both paths: it becomes the new agent's descriptor, or it is compared
            // against the stored descriptor.
            var agentDescriptor =
                AgentDescriptor.GetProtectedAgentDescriptor(parameters.Credentials.UserName,
                    parameters.Credentials.PasswordDecrypted,
                    parameters.DisplayName,
                    parameters.HostName,
                    (UInt32)parameters.Port,
                    parameters.SshPort);

            if (agent == null)
            {
                var c = new AgentProtectionConfiguration
                {
                    StorageConfiguration = parameters.ProtectionStorageConfiguration,
                    PauseConfiguration = parameters.PauseConfiguration,
                    ProtectionGroups = parameters.ProtectionGroupConfigurations
                };

                var request = new AddAgentRequest
                {
                    Descriptor = agentDescriptor,
                    AgentProtectionConfiguration = c,
                    FillWithDefaultProtectionConfiguration = parameters.FillWithDefaultProtectionConfiguration,
                    FillVolumeNamesForDeploy = !parameters.FillWithDefaultProtectionConfiguration && parameters.InstalledProductVersion == null
                };

                // The last cancellation point before the agent is created; nothing is cancelled
                // once creation has started.
                token.ThrowIfCancellationRequested();

                var protectedAgent = _agentsService.CreateAgent(request);
                _agentsService.AddAgent(protectedAgent);
            }
            else
            {
                // Re-pairs when either the host URI or the credentials differ from the stored
                // descriptor.
                if (!agentDescriptor.HostUri.Equals(agent.Descriptor.HostUri) ||
                    !agentDescriptor.Credentials.Equals(agent.Descriptor.Credentials))
                {
                    _logger.Info("Agent with id {0} is already paired to this core but its ip or credentials had been changed. Performing re-pair of the agent", parameters.AgentId);
                    agent.Repair(agentDescriptor);
                }
                else
                {
                    _logger.Info("Agent with id {0} is already paired to this core.", parameters.AgentId);
                }

                // Protection of agent can be on hold before deploy operation
                if (parameters.ResumeProtectionAfterUpgrade)
                {
                    agent.Configuration.OfProtection.ResumeProtection();
                }
            }

            // Because the action's progress is clamped to 100, this marks registration as complete
            // in the overall average.
            UpdateStatus(new DeployStatus
            {
                DeployAction = DeployAction.RegisterAgentInCore,
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.Ok,
                Progress = MaxProgressValue,
                Message = PushInstallLocalization.AgentProtected
            });
        }

        /// <summary>
        /// Each member is nulled after disposal, so a second Dispose call skips it.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                if (RebootWaitHandle != null)
                {
                    RebootWaitHandle.Dispose();
                    RebootWaitHandle = null;
                }
                if (DeployStatuses != null)
                {
                    DeployStatuses.Dispose();
                    DeployStatuses = null;
                }
            }
        }
    }
}
