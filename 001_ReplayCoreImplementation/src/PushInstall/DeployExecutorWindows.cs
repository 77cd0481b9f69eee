/*
 * Deploys an agent to a remote Windows machine over WMI and reports progress as DeployStatus
 * entries. Deploy stores the parameters, runs DeployInternal on a background task and polls
 * DeployStatuses until the task ends and the last status reaches 100, failing on silence longer
 * than ReceivedTimeout or on any TraceError entry. DeployInternal chains an optional uninstall, an
 * optional install, a wait for the agent to come back online and an optional protect step, in that
 * order. The install writes a parameters file locally, copies it and both installer images to a
 * temporary "PushInstall" share, and starts the installer through a short-lived remote service.
 * Deploy must set DeployParameters first, because CreateDefaultWmiWrapper and InstallInternal read
 * it.
 */
#region Usings

using System;
using JetBrains.Annotations;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Common.Implementation;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Implementation.Agents;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Hosting;
using Replay.Common.Implementation.Utilities;

#endregion

namespace Replay.Core.Implementation.PushInstall
{
    /// <summary>
    /// Deploy executor for windows machines
    /// </summary>
    [PublicAPI]
    public class DeployExecutorWindows : DeployExecutorBase
    {
        /// <summary>
        /// Shared network folder name for uploading temporary files.
        /// </summary>
        public const string ShareTempPath = "PushInstall";

        /// <summary>
        /// On windows server2016 machine to reboot and wake up takes about 20 seconds. 
        /// So we waits in cycle with waiting timeout.
        /// </summary>
        private const int RebootWaitingTimeout = 2000;

        /// <summary>
        /// Static, so every instance writes to the same class logger.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IServiceHost _serviceHost;
        /// <summary>
        /// Supplies the two installer image paths, the push install configuration read for the
        /// callback address, and is also handed to the base class.
        /// </summary>
        private readonly IPushInstallService _pushInstallService;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly INetworkShareMapper _networkMapper;
        private readonly ILocalizationService _localizationService;
        private readonly IAgentsService _agentsService;
        /// <summary>
        /// Builds the client that WaitForAgentOnline polls until the rebooted agent answers.
        /// </summary>
        private readonly IAgentClientFactory _agentClientFactory;
        private readonly IWhiteLabelingService _whiteLabelingService;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeployExecutorWindows"/> class.
        /// </summary>
        /// <param name="wmiWrapperFactory">The wmi wrapper factory.</param>
        /// <param name="networkMapper">The network mapper.</param>
        /// <param name="serviceHost">The service host.</param>
        /// <param name="pushInstallService">The push install service.</param>
        /// <param name="localizationService">The localization service.</param>
        /// <param name="agentsService">The agents service.</param>
        /// <param name="agentClientFactory">The agent client factory.</param>
        /// <param name="whiteLabelingService">The white labeling service.</param>
        public DeployExecutorWindows(
            IWmiWrapperFactory wmiWrapperFactory,
            INetworkShareMapper networkMapper,
            IServiceHost serviceHost,
            IPushInstallService pushInstallService,
            ILocalizationService localizationService,
            IAgentsService agentsService,
            IAgentClientFactory agentClientFactory,
            IWhiteLabelingService whiteLabelingService)
            : base(pushInstallService, whiteLabelingService, agentsService)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
            _networkMapper = networkMapper;
            _serviceHost = serviceHost;
            _pushInstallService = pushInstallService;
            _localizationService = localizationService;
            _agentsService = agentsService;
            _agentClientFactory = agentClientFactory;
            _whiteLabelingService = whiteLabelingService;

            // Deploy reads the last entry and the first TraceError entry of this list from the
            // calling thread while DeployInternal runs on a task, so a concurrent list type is
            // used.
            DeployStatuses = new ConcurrentList<DeployStatus>();
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="DeployExecutorWindows"/> class.
        /// </summary>
        ~DeployExecutorWindows()
        {
            // Finalizer path of the dispose pattern: passes false so only unmanaged cleanup is
            // expected.
            Dispose(false);
        }

        /// <summary>
        /// Joins the timeout headline and its possible causes, each followed by a newline; both
        /// silence checks in Deploy log and throw this same text.
        /// </summary>
        private static string InstallationTimeOutMessage
        {
            get
            {
                return
                    PushInstallLocalization.TimeoutWaitingRemoteInstallationStatus + Environment.NewLine +
                    PushInstallLocalization.ThisErrorMayBeCausedByAnyOfTheFollowing + Environment.NewLine +
                    PushInstallLocalization.FirewallIsInterfering + Environment.NewLine +
                    PushInstallLocalization.TheRemoteMachineIsOffline + Environment.NewLine +
                    PushInstallLocalization.NetworkProblem + Environment.NewLine;
            }
        }

        /// <summary>
        /// Deploys the specified parameters to the remote host.
        /// </summary>
        /// <param name="parameters">The deploy parameters to install.</param>
        /// <exception cref="DeployException">This exception is thrown when the underline component has reported
        /// that deployment failed.</exception>
        public override void Deploy(DeployParameters parameters)
        {
            // Blocks the caller until the deploy finishes, fails, times out or the caller's token
            // is cancelled.
            _logger.Debug("Start deploy process for machine '{0}'", parameters.HostName);

            // Set before anything else, because CreateDefaultWmiWrapper and InstallInternal read
            // DeployParameters rather than the argument.
            DeployParameters = parameters;

            VerifyNeedToPerformDeployAction();

            InitializeProgress(DeployParameters.DeployAction);

            // Gives the silence check below a fresh LastReceiveTime to measure from, so the first
            // polls do not time out on an old entry.
            UpdateStatus(new DeployStatus
            {
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.UserMessage,
                Progress = 0,
                Message = PushInstallLocalization.PreparingForDeploy
            });

            // A token source derived from the caller's token: caller cancellation still reaches
            // the task, and cancelling this source here stops the task on timeout or error without
            // touching the caller's token.
            var linkedCancelToken = parameters.CancellationToken.CreateLinkedSource();
            // The work runs on a task so this thread is free to watch statuses and timeouts.
            var task = Task.Factory.StartNew(() => DeployInternal(parameters, linkedCancelToken.Token));

            // Each pass waits up to WaitingTimeout for the task. If DeployInternal throws,
            // Task.Wait rethrows it wrapped in an AggregateException, so remote failures surface
            // to the caller here.
            while (!task.Wait(WaitingTimeout))
            {
                if (parameters.CancellationToken.IsCancellationRequested)
                {
                    // Exceptions of the abandoned task are observed so they do not go unobserved
                    // once the caller gives up on it.
                    task.IgnoreExceptions();
                    parameters.CancellationToken.ThrowIfCancellationRequested();
                }

                // Fails when the newest status is older than ReceivedTimeout, so a fresh status
                // from any step keeps the deploy alive.
                if (DateTime.UtcNow - DeployStatuses.Last().LastReceiveTime > ReceivedTimeout)
                {
                    _logger.Error(InstallationTimeOutMessage);
                    task.IgnoreExceptions();
                    linkedCancelToken.Cancel();
                    throw new DeployException(InstallationTimeOutMessage);
                }

                // Any TraceError anywhere in the list fails the deploy, not only the last one; the
                // first such entry supplies the message.
                var errorStatus = DeployStatuses.FirstOrDefault(item => item.MessageType == InstallMessageType.TraceError);

                if (errorStatus != null)
                {
                    // The thrown text wraps the remote message in the localized template; the log
                    // call below passes the template and argument separately.
                    var errorMessage = SafeFormatter.Format(
                        PushInstallLocalization.Culture,
                        PushInstallLocalization.ErrorDuringInstallation,
                        errorStatus.Message);

                    _logger.Error(PushInstallLocalization.ErrorDuringInstallation, errorStatus.Message);
                    task.IgnoreExceptions();
                    linkedCancelToken.Cancel();

                    throw new DeployException(errorMessage);
                }
            }

            // After the task has finished, waits until the newest status reports 100. The loop
            // only ends if statuses keep being added from outside this method while it sleeps.
            while (DeployStatuses.Last().Progress < 100)
            {
                parameters.CancellationToken.ThrowIfCancellationRequested();

                // Cancellation is checked at most once per WaitingTimeout.
                Thread.Sleep(WaitingTimeout);

                // Update data by begin method results
                if (DateTime.UtcNow - DeployStatuses.Last().LastReceiveTime > ReceivedTimeout)
                {
                    // No task cancellation is needed here because the task has already completed.
                    _logger.Error(InstallationTimeOutMessage);
                    throw new DeployException(InstallationTimeOutMessage);
                }

                var errorStatus = DeployStatuses.FirstOrDefault(item => item.MessageType == InstallMessageType.TraceError);

                if (errorStatus != null)
                {
                    // Unlike the first loop, the raw message of the error status is thrown without
                    // the ErrorDuringInstallation wrapping.
                    _logger.Error(errorStatus.Message);
                    throw new DeployException(errorStatus.Message);
                }
            }

            _logger.Debug("Deploy finished.");
        }

        /// <summary>
        /// Runs on the background task. Order matters: uninstall before install, then the online
        /// wait only if either ran, then protection. For example, Install | ProtectAgent installs,
        /// waits and protects; ProtectAgent alone skips the wait; no matching flag throws
        /// InvalidOperationException, which Deploy receives through task.Wait.
        /// </summary>
        private void DeployInternal(DeployParameters parameters, CancellationToken token)
        {
            // Set when any step runs, so a DeployAction with none of these flags is rejected at
            // the end.
            var actionPerformed = false;

            if (parameters.DeployAction.HasFlag(DeployAction.Uninstall))
            {
                actionPerformed = true;
                UninstallInternal(parameters, token);
            }

            if (parameters.DeployAction.HasFlag(DeployAction.Install))
            {
                actionPerformed = true;
                InstallInternal(parameters, token);
            }

            if (actionPerformed)
            {
                // The agent must be up before ProtectAgent runs; after a pure ProtectAgent request
                // nothing was changed, so there is nothing to wait for.
                WaitForAgentOnline(parameters, token);
            }

            if (parameters.DeployAction.HasFlag(DeployAction.ProtectAgent))
            {
                actionPerformed = true;
                ProtectAgent(parameters, token);
            }

            if (!actionPerformed)
            {
                throw new InvalidOperationException(PushInstallLocalization.NoActionPerformed);
            }
        }

        [SuppressMessage(
            "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need suppress all exceptions")]
        private void WaitForAgentOnline(DeployParameters parameters, CancellationToken token)
        {
            // First waits for the remote process named after the agent image to disappear. Without
            // the Reboot flag, that is all.
            token.ThrowIfCancellationRequested();
            var wmiWrapper = CreateDefaultWmiWrapper();
            WaitingForAgentWebFinished(wmiWrapper, token);

            if (!parameters.DeployAction.HasFlag(DeployAction.Reboot))
            {
                return;
            }

            _logger.Debug("Waiting for allow to wait reboot");
            // Blocks until RebootWaitHandle allows continuing or the token is cancelled, so the
            // reboot phase does not start earlier.
            RebootWaitHandle.Wait(token);

            _logger.Info("Waiting service availability");

            UpdateStatus(new DeployStatus
            {
                DeployAction = DeployAction.Reboot,
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.UserMessage,
                Message = PushInstallLocalization.WaitingMachineAvailable,
                Progress = 0
            });

            // Only when a reboot flag has been received does this wait for the machine to drop its
            // WMI connection and then accept one again; otherwise it goes straight on to the
            // service checks.
            if (IsRebootFlagReceived)
            {
                WaitingUntilPendingReboot(token);
                WaitingRebootedMachine(token);
            }

            UpdateStatus(new DeployStatus
            {
                DeployAction = DeployAction.Reboot,
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.UserMessage,
                Message = PushInstallLocalization.WaitingMachineAvailable,
                Progress = 50
            });

            token.ThrowIfCancellationRequested();

            // The host name is passed for both host arguments and the port is cast to uint; the
            // descriptor only supplies HostUri and Credentials for the client.
            var descriptor = AgentDescriptor.GetProtectedAgentDescriptor(
                parameters.Credentials.UserName,
                parameters.Credentials.PasswordDecrypted,
                parameters.HostName,
                parameters.HostName,
                (uint)parameters.Port,
                parameters.SshPort,
                true); 

            // The client is created before the service wait but first used by
            // WaitingForReachableAgent.
            var agentClient = _agentClientFactory.Create(descriptor.HostUri, descriptor.Credentials);

            // A new wrapper is made after the possible reboot instead of reusing the one created
            // before it.
            wmiWrapper = CreateDefaultWmiWrapper();
            WaitingForAgentServiceOnline(wmiWrapper, token);

            UpdateStatus(new DeployStatus
            {
                DeployAction = DeployAction.Reboot,
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.UserMessage,
                Message = PushInstallLocalization.WaitingForServiceAvailable,
                Progress = 80
            });

            // The agent id found by the reachability wait is written back into the caller's
            // parameters object.
            parameters.AgentId = WaitingForReachableAgent(agentClient, token);

            // Progress 100 on the Reboot action ends the reboot phase; the status carries no
            // message.
            UpdateStatus(new DeployStatus
            {
                DeployAction = DeployAction.Reboot,
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.UserMessage,
                Progress = 100
            });
        }

        [SuppressMessage(
            "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Too many specific exceptions")]
        private void UninstallInternal(DeployParameters parameters, CancellationToken token)
        {
            // Progress runs 10, 60, 70, 90 and 100. If the product is not in the remote registry,
            // it jumps straight from 10 to 100 without running msiexec or rebooting.
            _logger.Debug("Start uninstall product '{0}' from remote machine '{1}'.", parameters.RemoveProductId, parameters.HostName);

            // The default wrapper runs msiexec and the shutdown; the registry lookups use a
            // separate wrapper.
            var wmiWrapper = CreateDefaultWmiWrapper();

            UpdateStatus(new DeployStatus
            {
                DeployAction = DeployAction.Uninstall,
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.UserMessage,
                Progress = 10,
                Message = PushInstallLocalization.StartUninstall
            });

            // Second wrapper bound to the \root\DEFAULT namespace with default authentication,
            // used only for product registry lookups.
            var wmiRegistryWrapper = _wmiWrapperFactory.Create(parameters.HostName, parameters.Credentials.UserName, parameters.Credentials.PasswordDecrypted, @"\root\DEFAULT", AuthenticationLevel.Default);

            var info = wmiRegistryWrapper.GetProductInfoFromRegistry(parameters.RemoveProductId);

            if (info != null)
            {
                // The tripled braces emit literal braces around the id: an id of ABC yields
                // "msiexec /uninstall {ABC} /quiet /norestart". The /norestart switch leaves the
                // reboot to the forced shutdown below.
                var processUninstallId = wmiWrapper.CreateProcess(string.Format(CultureInfo.InvariantCulture, "msiexec /uninstall {{{0}}} /quiet /norestart", parameters.RemoveProductId), null);
                // Polls by process id until msiexec disappears or ReceivedTimeout passes.
                WaitingRemoteProcessFinished(processUninstallId, wmiWrapper, token);

                UpdateStatus(new DeployStatus
                {
                    DeployAction = DeployAction.Uninstall,
                    LastReceiveTime = DateTime.UtcNow,
                    MessageType = InstallMessageType.UserMessage,
                    Progress = 60,
                    Message = PushInstallLocalization.SendShutdownCommand
                });
                // Forces the reboot that completes the uninstall; the next two waits depend on it.
                wmiWrapper.Shutdown(ShutdownOption.ForcedReboot);

                // Waits until a WMI connection fails, meaning the machine has started going down,
                // or gives up silently after ReceivedTimeout.
                WaitingUntilPendingReboot(token);

                UpdateStatus(new DeployStatus
                {
                    DeployAction = DeployAction.Uninstall,
                    LastReceiveTime = DateTime.UtcNow,
                    MessageType = InstallMessageType.UserMessage,
                    Progress = 70,
                    Message = PushInstallLocalization.WaitingForReboot
                });

                // Waits until a fresh WMI connection validates again, or throws DeployException
                // after ReceivedTimeout.
                WaitingRebootedMachine(token);

                // A new registry wrapper is created after the reboot rather than reusing the one
                // from before it.
                wmiRegistryWrapper = _wmiWrapperFactory.Create(parameters.HostName, parameters.Credentials.UserName, parameters.Credentials.PasswordDecrypted, @"\root\DEFAULT", AuthenticationLevel.Default);

                UpdateStatus(new DeployStatus
                {
                    DeployAction = DeployAction.Uninstall,
                    LastReceiveTime = DateTime.UtcNow,
                    MessageType = InstallMessageType.UserMessage,
                    Progress = 90,
                    Message = PushInstallLocalization.WaitingMachineAvailable
                });

                // Polls the registry until the product no longer appears there.
                WaitingFinishedUninstall(parameters.RemoveProductId, wmiRegistryWrapper, token);
            }
            else
            {
                _logger.Debug("There is no product with id '{0}'.", parameters.RemoveProductId);
            }

            UpdateStatus(new DeployStatus
            {
                DeployAction = DeployAction.Uninstall,
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.UserMessage,
                Progress = 100,
                Message = PushInstallLocalization.FinishUninstall
            });
            _logger.Debug("Finished uninstall product '{0}' from remote machine '{1}'.", parameters.RemoveProductId, parameters.HostName);
        }

        [SuppressMessage(
            "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Too many specific exceptions")]
        private void InstallInternal(DeployParameters parameters, CancellationToken token)
        {
            // Writes the installer's parameters to a temporary local file, updates stored
            // credentials for an already known agent, then hands off to DoInstallInternal. The
            // temporary folder is removed on every path.
            _logger.Debug("Start installation of agent '{0}'.", parameters.HostName);

            UpdateStatus(new DeployStatus
            {
                DeployAction = DeployAction.Install,
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.UserMessage,
                Progress = 0,
                Message = PushInstallLocalization.StartInstall
            });

            // Empty choices leave extra spaces. For example, with IgnoreXPDriversReboot false,
            // Reboot requested, a culture of LCID 1033 and port 8010, the text starts "/silent
            // lang=1033 portnumber=8010 CoreUri=". Port 8006 adds no portnumber argument. The %s
            // and %d markers are not format items, so string.Format passes them through unchanged.
            var parameterText = string.Format(
                CultureInfo.InvariantCulture,
                "/silent {0} {1} {2} {3} CoreUri={4};{5} ParamUri={6} PoolStatusUri={7} JobId={8}",
                DeployParameters.IgnoreXPDriversReboot ? "/ignorexpdriversreboot" : string.Empty,
                !DeployParameters.DeployAction.HasFlag(DeployAction.Reboot) ? "reboot=never" : string.Empty,
                _localizationService.CurrentCulture == null
                    ? string.Empty
                    : string.Format(
                        CultureInfo.InvariantCulture, "lang={0}", _localizationService.CurrentCulture.LCID),
                parameters.Port == 8006
                    ? string.Empty
                    : string.Format(CultureInfo.InvariantCulture, "portnumber={0}", parameters.Port),
                _serviceHost.ServiceBaseUri,
                this.GetAlternateDeployCallbackUri(),
                "pushinstallcomm/setProgress/jobs/%s/%d/%d/%s",
                "pushinstallcomm/status/jobs/%s",
                parameters.InstallJobId);

	        // Written to <temp>\<InstallJobId>\parameters.txt on the local machine.
	        var parameterLocalFile = CreateTempFile("parameters.txt", parameters.InstallJobId, parameterText);

            // Produces "@parameters.txt", appended to the remote service command line after the
            // Installer= argument.
            var remoteRelative = string.Format(
                CultureInfo.InvariantCulture,
                "@{0}",
                "parameters.txt");
                

            try
            {
                var wmiWrapper = CreateDefaultWmiWrapper();

                // Existing agents get the credentials used for this installation, so that the agent
                // service still starts and the agent stays reachable after the update.
                var agentDescriptor = this._agentsService.AgentsProvider.ProtectedAgents.FindByHostName(
                        parameters.HostName, null);

                // Null when no protected agent is registered under this host name; then no
                // credentials are changed.
                if (agentDescriptor != null)
                {
                    // Keeps the existing Id and HostUri but swaps in this deploy's user name and
                    // Password, as opposed to the PasswordDecrypted used for WMI.
                    var matchedDescriptor = new AgentDescriptor()
                    {
                        Id = agentDescriptor.Id,
                        HostUri = agentDescriptor.Descriptor.HostUri,
                        Credentials = new AgentCredentials()
                        {
                            UserName = parameters.Credentials.UserName,
                            Password = parameters.Credentials.Password
                        }
                    };

                    this._agentsService.UpgradeAgentCredentials(matchedDescriptor);
                }
                
                // Both images come from the push install service. The local parameters file is
                // copied as is, and remoteRelative is passed as the installer argument that names
                // it.
                DoInstallInternal(wmiWrapper, 
					_pushInstallService.AgentImagePath, 
					_pushInstallService.PushInstallImagePath, 
					parameterLocalFile, 
					remoteRelative, 
					token);
            }
            finally
            {
                try
                {
                    // The parent is the per-job folder from CreateTempFile, so deleting it
                    // recursively also removes parameters.txt. The fallback to an empty string
                    // makes Directory.Exists return false.
                    var directory = Path.GetDirectoryName(parameterLocalFile) ?? string.Empty;

                    if (Directory.Exists(directory))
                    {
                        Directory.Delete(directory, true);
                    }
                }
                catch (Exception exception)
                {
                    // A cleanup failure is only logged, so it neither hides an install exception
                    // nor fails a successful install.
                    _logger.WarnException(exception, "Failed to delete temp file with 'Push install' parameters");
                }
            }

            _logger.Debug("Finished installation of agent '{0}'.", parameters.HostName);
        }

        private string GetAlternateDeployCallbackUri()
        {
            // Host priority: the configured CoreAddress, then the local IP. If both are blank, an
            // empty string is returned and the CoreUri argument ends with a bare semicolon.
            var pushInstallConfig = this._pushInstallService.ReadConfiguration();
            var hostAddress = pushInstallConfig.CoreAddress;
            
            if (string.IsNullOrWhiteSpace(hostAddress))
            {
                hostAddress = NetworkHelper.GetLocalIPStatic();
            }

            if (string.IsNullOrWhiteSpace(hostAddress))
            {
                return string.Empty;
            }
            
            var serviceUri = this._serviceHost.ServiceBaseUri;

            // Keeps the scheme, port and path of ServiceBaseUri and replaces only the host.
            return new UriBuilder(serviceUri.Scheme, hostAddress, serviceUri.Port, serviceUri.PathAndQuery).ToString();
        }

        /// <summary>
        /// One folder per job id, so parallel jobs do not share a parameters file. File.CreateText
        /// overwrites an existing file and writes UTF-8.
        /// </summary>
        private static string CreateTempFile(string fileName, Guid jobId, string content)
        {
            var tempPath = Path.Combine(Path.GetTempPath(), jobId.ToString());

            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            var parameterPath = Path.Combine(tempPath, fileName);

            using (var streamWriter = File.CreateText(parameterPath))
            {
                streamWriter.Write(content);
                streamWriter.Flush();
            }

            return parameterPath;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        private void DoInstallInternal(
            IWmiWrapper wmiWrapper,
            string imageFilePath,
			string imageServiceFilePath,
            string parametersFilePath,
            string parameters,
            CancellationToken cancellationToken)
        {
            #region Argument validation
            // Each of the three local files must have a non-blank path (ArgumentException) and
            // must exist (FileNotFoundException) before anything is done remotely.
            if (string.IsNullOrWhiteSpace(imageFilePath))
            {
                _logger.Error(PushInstallLocalization.InvalidParameterInstallationFile);
                throw new ArgumentException(PushInstallLocalization.InvalidParameterInstallationFile);
            }

            if (!File.Exists(imageFilePath))
            {
                var errorMessage = SafeFormatter.Format(
               PushInstallLocalization.Culture,
               PushInstallLocalization.CannotFindInstallationFile,
               imageFilePath);
                _logger.Error(PushInstallLocalization.CannotFindInstallationFile, imageFilePath);
                throw new FileNotFoundException(errorMessage);
            }

			if (string.IsNullOrWhiteSpace(imageServiceFilePath))
			{
				_logger.Error(PushInstallLocalization.InvalidParameterInstallationServiceFile);
				throw new ArgumentException(PushInstallLocalization.InvalidParameterInstallationServiceFile);
			}

			if (!File.Exists(imageServiceFilePath))
			{
				var errorMessage = SafeFormatter.Format(
			   PushInstallLocalization.Culture,
			   PushInstallLocalization.CannotFindInstallationServiceFile,
			   imageServiceFilePath);

				_logger.Error(PushInstallLocalization.CannotFindInstallationServiceFile, imageServiceFilePath);
				throw new FileNotFoundException(errorMessage);
			}

			
			if (string.IsNullOrWhiteSpace(parametersFilePath))
            {
                _logger.Error(PushInstallLocalization.InvalidParameterInstallationParameterFile);
                throw new ArgumentException(PushInstallLocalization.InvalidParameterInstallationParameterFile);
            }

            if (!File.Exists(parametersFilePath))
            {
                var errorMessage = SafeFormatter.Format(
                    PushInstallLocalization.Culture,
                    PushInstallLocalization.CannotFindInstallationParameterFile,
                    parametersFilePath);
                _logger.Error(PushInstallLocalization.CannotFindInstallationParameterFile, parametersFilePath);
                throw new FileNotFoundException(errorMessage);
            }
            #endregion

            // Only file names travel to the remote side; the local folders are dropped.
            var remoteInstallImageName = Path.GetFileName(imageFilePath);
            var remoteServiceInstaller = Path.GetFileName(imageServiceFilePath);
            var remoteParametersName = Path.GetFileName(parametersFilePath);

            // A remote process with the installer's file name means another installation is
            // running, so this one refuses to start.
            var process = wmiWrapper.GetProcessInfo(remoteInstallImageName);

            if (process != null)
            {
                _logger.Error(PushInstallLocalization.InstallationIsAlreadyInProgress);
                throw new DeployException(PushInstallLocalization.InstallationIsAlreadyInProgress);
            }

            try
            {
                // String.Equals here is ordinal and case-sensitive, so only a share named exactly
                // PushInstall is reused.
                var folder =
                    wmiWrapper.EnumShares().FirstOrDefault(sharedFolder => sharedFolder.Name.Equals(ShareTempPath));

                string remoteShareTempFolder;

                if (folder == null)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Create shared network folder "PushInstall" for uploading temporary files.
                    var remoteTempFolder = wmiWrapper.GetValue("TEMP");

                    // Without the remote TEMP value there is no place for the share folder, so the
                    // install stops with WmiException.
                    if (string.IsNullOrWhiteSpace(remoteTempFolder))
                    {
                        _logger.Error(PushInstallLocalization.CouldnotGetRemoteTempFolder);
                        throw new WmiException(PushInstallLocalization.CouldnotGetRemoteTempFolder);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // A non-zero return is a process id that must finish before the folder can be
                    // shared; zero means there is nothing to wait for.
                    var creteFolderProcessId = wmiWrapper.CreateFolder(remoteTempFolder, ShareTempPath);

                    if (creteFolderProcessId != 0)
                    {
                        wmiWrapper.WaitProcess(creteFolderProcessId, cancellationToken);
                    }
                    
                    cancellationToken.ThrowIfCancellationRequested();
                    // This is a path on the remote machine, later used to build the service
                    // command line, not the UNC path used for copying.
                    remoteShareTempFolder = Path.Combine(remoteTempFolder, ShareTempPath);
                    wmiWrapper.CreateShare(remoteShareTempFolder, ShareTempPath, string.Empty, null);
                }
                else
                {
                    // An existing share is reused with its own local path, which may lie outside
                    // TEMP.
                    remoteShareTempFolder = folder.Path;
                }

                // UNC path through which this machine copies files, for example
                // \\host\PushInstall.
                var sharePath = string.Format(
                    CultureInfo.InvariantCulture, @"\\{0}\{1}", wmiWrapper.HostName, ShareTempPath);

                // Copy push install files to the share.
                var remoteInstallImagePath = Path.Combine(sharePath, remoteInstallImageName);
				// The three copies keep their file names, so the remote names match those computed
				// above.
				var remoteServiceInstallerPath = Path.Combine(sharePath, remoteServiceInstaller);
                var remoteParametersPath = Path.Combine(sharePath, remoteParametersName);

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Authentication failures are only traced; if access is really denied, the
                    // File.Copy calls below fail instead.
                    this.TryAuthenticateNetworkPath(sharePath, wmiWrapper.UserName, wmiWrapper.Password);

                    cancellationToken.ThrowIfCancellationRequested();
                    // Overwrite is on, so leftovers from an earlier run do not block the copy.
                    File.Copy(imageFilePath, remoteInstallImagePath, true);

                    cancellationToken.ThrowIfCancellationRequested();
					File.Copy(imageServiceFilePath, remoteServiceInstallerPath, true);

					cancellationToken.ThrowIfCancellationRequested();
                    File.Copy(parametersFilePath, remoteParametersPath, true);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown unchanged so the catch below does not wrap it into
                    // a WmiException.
                    throw;
                }
                catch (Exception e)
                {
                    // Other copy or authentication errors become WmiException with the original as
                    // inner exception.
                    _logger.DebugException(e, e.Message);
                    throw new WmiException(e.Message, e);
                }
                finally
                {
                    // The mapping is released whether the copies succeeded or failed.
                    _networkMapper.UnmapNetworkPath(sharePath);
                }

                // Run push install new installer.
                var remoteInstallImageFile = Path.Combine(remoteShareTempFolder, remoteInstallImageName);
                // Service name is the service installer's file name without extension, and its
                // command line is "<share folder>\<service file> Installer=<share folder>\<image
                // file> @parameters.txt".
                var remoteServiceInstallerFile = Path.Combine(remoteShareTempFolder, remoteServiceInstaller);
				var remoteServiceInstallerName = Path.GetFileNameWithoutExtension(remoteServiceInstaller);
                var remoteParametersFile = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} Installer={1} {2}",
                    remoteServiceInstallerFile,
                    remoteInstallImageFile,
                    parameters);

				// A leftover service with the same name is stopped and deleted first so
				// CreateService does not collide with it.
				TryToRemoveService(wmiWrapper, remoteServiceInstallerName);

                // The service runs the copied service installer, which is given the agent image
                // and the parameters file on its command line.
                wmiWrapper.CreateService(remoteServiceInstallerName, remoteServiceInstallerName, remoteParametersFile, true);
                wmiWrapper.StartService(remoteServiceInstallerName, true);

                // Returns once a remote process with the installer image's file name appears, or
                // throws DeployException after ReceivedTimeout; the service is removed only after
                // that.
                WaitingRemoteProcessStarted(remoteInstallImageName, wmiWrapper, cancellationToken);

                try
                {
					// Delete push install service after deploy finished
					wmiWrapper.DeleteService(remoteServiceInstallerName, true);
				}
                catch (WmiException ex)
                {
                    // A failed service removal is only logged; the installation keeps running.
                    _logger.WarnException(ex, "Failed to remove existing service.");
                }

                _logger.Debug("Start running remote installation of '{0}' successfully.", remoteInstallImagePath);
            }
            finally
            {
                // Remove shared folder
                try
                {
                    // Runs on every path after the in-progress check, including failures; only the
                    // share is removed here, and errors are only logged.
                    wmiWrapper.DeleteShare(ShareTempPath);
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, ex.Message);
                }
            }
        }

		/// <summary>
		/// Will try to stop and remove existing service
		/// </summary>
		/// <param name="wmiWrapper"></param>
		/// <param name="serviceName"></param>
		private static void TryToRemoveService(IWmiServices wmiWrapper, string serviceName)
		{
			// Does nothing if the service is absent. Stop and delete each tolerate WmiException on
			// their own, so a failed stop still attempts the delete.
			if (wmiWrapper.IsServiceExist(serviceName))
			{
				try
				{
					wmiWrapper.StopService(serviceName, false);
				}
				catch (WmiException ex)
				{
					_logger.DebugException(ex, "Failed to stop existing service.");
				}

				try
				{
					wmiWrapper.DeleteService(serviceName, false);
				}
				catch (WmiException ex)
				{
					_logger.DebugException(ex, "Failed to remove existing service.");
				}
			}
		}

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        private void TryAuthenticateNetworkPath(string path, string userName, string password)
        {
            // Any exception is traced and swallowed, leaving the file copies to report real access
            // problems.
            try
            {
                _networkMapper.AuthenticateNetworkPath(path, userName, password);
            }
            catch (Exception ex)
            {
                var message = string.Format(
                    CultureInfo.InvariantCulture,
                    "Error connecting to network location '{0}' : {1}",
                    path,
                    ex.Message);

                _logger.TraceException(ex, message);
            }
        }

        /// <summary>
        /// Waiting for agent web process will be finished.
        /// </summary>
        /// <param name="wmiWrapper">The WMI wrapper.</param>
        /// <param name="token">The token.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
        private void WaitingForAgentWebFinished(IWmiWrapper wmiWrapper, CancellationToken token)
        {
            // Polling pattern shared by the waits below: WaitOne returns true once the token is
            // cancelled, which ends the loop and the final ThrowIfCancellationRequested throws.
            // The first check comes only after one WaitingTimeout.
            _logger.Info("Waiting for agent web will be finished");

            var timeStartedWaiting = DateTime.UtcNow;
            while (!token.WaitHandle.WaitOne(WaitingTimeout))
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    // The process is looked up by the file name of the local agent image, the same
                    // name the install step waited to see start.
                    var preserveFile = Path.GetFileName(_pushInstallService.AgentImagePath);
                    var hostAgentProcess = wmiWrapper.GetProcessInfo(preserveFile);

                    if (hostAgentProcess == null)
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    // A failed process query is treated as "finished" rather than retried.
                    break;
                }

                // Measured from the start of this wait, not from the last status, so the limit is
                // ReceivedTimeout per wait.
                if (DateTime.UtcNow - timeStartedWaiting >= ReceivedTimeout)
                {
                    _logger.Error("Waiting for agent web timeout.");
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.WaitingTimeout));
                }
            }

            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Waiting for agent service will be online.
        /// </summary>
        /// <param name="wmiWrapper">The WMI wrapper.</param>
        /// <param name="token">The token.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
        private void WaitingForAgentServiceOnline(IWmiWrapper wmiWrapper, CancellationToken token)
        {
            _logger.Info("Waiting for agent service will be online");

            var timeStartedWaiting = DateTime.UtcNow;
            while (!token.WaitHandle.WaitOne(WaitingTimeout))
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    // Starting the service by the white-label agent service name doubles as the
                    // online check: success ends the wait.
                    wmiWrapper.StartService(this._whiteLabelingService.WhiteLabelingInfo.AgentServiceName, false);
                    _logger.Info("Agent is online");
                    break;
                }
                catch (WmiException e)
                {
                    // A WmiException with ResultCode 10 also ends the wait without error; other
                    // WMI errors retry.
                    if (e.ResultCode == 10)
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                }

                if (DateTime.UtcNow - timeStartedWaiting >= ReceivedTimeout)
                {
                    _logger.Error("Waiting for agent service will be online timeout.");
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.WaitingTimeout));
                }
            }

            token.ThrowIfCancellationRequested();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
        private void WaitingRebootedMachine(CancellationToken token)
        {
            _logger.Info("Waiting while machine rebooted");

            var timeStartedWaiting = DateTime.UtcNow;

            // waiting until remote machine can be validated - that machine fully rebooted
            while (!token.WaitHandle.WaitOne(WaitingTimeout))
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    // A new wrapper each attempt, since connections made while the machine was
                    // down cannot be reused. A false result or an exception means try again.
                    var wmiWrapper = CreateDefaultWmiWrapper();
                    if (wmiWrapper.ValidateConnect())
                    {
                        _logger.Info("Machine rebooted");
                        break;
                    }
                }
                catch (Exception)
                {
                }

                if (DateTime.UtcNow - timeStartedWaiting >= ReceivedTimeout)
                {
                    _logger.Error("Reboot waiting timeout.");
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.WaitingTimeout));
                }
            }

            token.ThrowIfCancellationRequested();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
        private void WaitingFinishedUninstall(string productId, IWmiWrapper wmiWrapper, CancellationToken token)
        {
            _logger.Info("Waiting while product will be uninstalled");

            var timeStartedWaiting = DateTime.UtcNow;

            while (!token.WaitHandle.WaitOne(WaitingTimeout))
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    // A null lookup means the product is gone and ends the wait.
                    var info = wmiWrapper.GetProductInfoFromRegistry(productId);

                    if (info != null)
                    {
                        var ex = new DeployException(SafeFormatter.Format(
                            PushInstallLocalization.Culture,
                            PushInstallLocalization.FailedToRemoveProduct,
                            info.Name));
                        _logger.DebugException(ex, ex.Message);
                        throw ex;
                    }

                    _logger.Info("Product is successfully uninstalled");
                    break;
                }
                catch (Exception)
                {
                }

                // Timeout from the start of this wait raises DeployException.
                if (DateTime.UtcNow - timeStartedWaiting >= ReceivedTimeout)
                {
                    _logger.Error("Uninstall waiting timeout.");
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.WaitingTimeout));
                }
            }

            token.ThrowIfCancellationRequested();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
        private void WaitingRemoteProcessFinished(uint processId, IWmiWrapper wmiWrapper, CancellationToken token)
        {
            _logger.Info("Waiting remote process finished");

            var timeStartedWaiting = DateTime.UtcNow;
            while (!token.WaitHandle.WaitOne(WaitingTimeout))
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    // Looks the process up by id; null means it has exited. Query errors are
                    // ignored and retried.
                    var processInfo = wmiWrapper.GetProcessInfo(processId);

                    if (processInfo == null)
                    {
                        _logger.Info("Process successfully finished");
                        break;
                    }
                }
                catch (Exception)
                {
                }

                if (DateTime.UtcNow - timeStartedWaiting >= ReceivedTimeout)
                {
                    _logger.Error("Waiting remote process timeout.");
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.WaitingTimeout));
                }
            }

            token.ThrowIfCancellationRequested();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
        private void WaitingRemoteProcessStarted(string processName, IWmiWrapper wmiWrapper, CancellationToken token)
        {
            _logger.Info("Waiting remote process started");

            var timeStartedWaiting = DateTime.UtcNow;
            while (!token.WaitHandle.WaitOne(WaitingTimeout))
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    // Looks the process up by name; the first match counts as started. Query
                    // errors are ignored and retried.
                    var processInfo = wmiWrapper.GetProcessInfo(processName);

                    if (processInfo != null)
                    {
                        _logger.Info("Process successfully started");
                        break;
                    }
                }
                catch (Exception)
                {
                }

                if (DateTime.UtcNow - timeStartedWaiting >= ReceivedTimeout)
                {
                    _logger.Error("Waiting remote process timeout.");
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.WaitingTimeout));
                }
            }

            token.ThrowIfCancellationRequested();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
        private void WaitingUntilPendingReboot(CancellationToken token)
        {
            _logger.Info("Waiting while machine is pending reboot");
            var timeStartedWaiting = DateTime.UtcNow;

            // Polls every RebootWaitingTimeout, 2000 ms, a shorter interval so the moment the
            // machine goes down is not missed.
            while (!token.WaitHandle.WaitOne(RebootWaitingTimeout))
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    var wmiWrapper = CreateDefaultWmiWrapper();
                    // A working connection means the machine is still up; the exception thrown
                    // once it goes down is what ends the wait.
                    wmiWrapper.ValidateConnect();
                }
                catch (Exception)
                {
                    _logger.Info("Machine started reboot");
                    break;
                }

                if (DateTime.UtcNow - timeStartedWaiting >= ReceivedTimeout)
                {
                    _logger.Error("Pending reboot waiting timeout.");
                    // Unlike the other waits, reaching ReceivedTimeout here only stops waiting and
                    // does not throw.
                    break;
                }
            }

            token.ThrowIfCancellationRequested();
        }

        private IWmiWrapper CreateDefaultWmiWrapper()
        {
            // Built from DeployParameters, so it is only valid after Deploy has set them. A new
            // wrapper is returned on every call.
            return _wmiWrapperFactory.Create(
                DeployParameters.HostName,
                DeployParameters.Credentials.UserName,
                DeployParameters.Credentials.PasswordDecrypted,
                true);
        }
    }
}
