/*
 * Pushes an agent to a Linux host over SSH: it downloads a repository installer, installs or
 * removes the agent package, configures it, waits until the agent is reachable and can then
 * protect it. Deploy records the parameters and runs DeployInternal on a background task while the
 * calling thread polls the shared DeployStatuses list for cancellation, stalled progress or an
 * error entry. DeployInternal opens one cached SSH machine and passes it to the download,
 * uninstall, install and wait steps in a fixed order, then releases it in every case. Each step
 * reports progress through UpdateStatus, and the polling loops in Deploy react to those reports.
 */
using System;
using JetBrains.Annotations;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Replay.Common.Contracts;
using Replay.Common.SSHClient;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.AutomaticUpdate;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Implementation.Agents;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.PushInstall
{
    public partial class DeployExecutorLinux : DeployExecutorBase
    {
        #region Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Fixed remote path of the downloaded script. The chmod command in
        /// DownloadInstallationFilesInternal repeats this path as a literal, so a change here must
        /// be made there too.
        /// </summary>
        public const string ScriptFileName = "/tmp/downloader.sh";

        private readonly IAgentsService _agentsService;
        private readonly IAgentClientFactory _agentClientFactory;
        private readonly IWhiteLabelingService _whiteLabelingService;
        /// <summary>
        /// The three callbacks below wrap UpdateStatus so package-manager calls can report
        /// progress. They always tag the status as UpgradeAgent, whatever action is actually
        /// running.
        /// </summary>
        private readonly Action<int> _waitingPackageManagerCallback;
        private readonly Action<int> _installingCallback;
        private readonly Action<int, string> _uninstallingCallback;

        private static readonly string[] _productsToRemove = new[]
        {
            "garnenor-agent",
            "garnenor-mono",
            "garnenor-vss",
            "garnenor-vdisk"
        };

        /// <summary>
        /// {0} is the white-label Linux bucket address and {1} is a three-part version. For
        /// example, version 7.4.2 gives "&lt;bucket&gt;/7.4.2/packages-downloader.sh".
        /// </summary>
        public const string DownloadLinkFormat = "{0}/{1}/packages-downloader.sh";
        public const string VersionLinkFormat = "{0}/{1}/version";

        #endregion

        #region Constructors

        /// <summary>
        /// The base class receives the same services. They are also kept in fields here because the
        /// Linux steps use them directly.
        /// </summary>
        public DeployExecutorLinux([NotNull] IPushInstallService pushInstallService,
            [NotNull] IAgentsService agentsService, [NotNull] IAgentClientFactory agentClientFactory, [NotNull] IWhiteLabelingService whiteLabelingService)
            : base(pushInstallService, whiteLabelingService, agentsService)
        {
            _agentsService = agentsService;
            _agentClientFactory = agentClientFactory;
            _whiteLabelingService = whiteLabelingService;

            // Each lambda builds a fresh status stamped with DateTime.UtcNow. A package-manager
            // wait that keeps calling back therefore also keeps the receive-timeout check in
            // Deploy from firing.
            _waitingPackageManagerCallback =
                x => UpdateStatus(new DeployStatus
                {
                    DeployAction = DeployAction.UpgradeAgent,
                    LastReceiveTime = DateTime.UtcNow,
                    MessageType = InstallMessageType.Log,
                    Progress = x,
                    Message = PushInstallLocalization.WaitingPackageManager
                });

            _installingCallback = x =>
                UpdateStatus(new DeployStatus
                {
                    DeployAction = DeployAction.UpgradeAgent,
                    LastReceiveTime = DateTime.UtcNow,
                    MessageType = InstallMessageType.Log,
                    Progress = x,
                    Message = PushInstallLocalization.Installing
                });

            // The second argument is the package name, formatted into the localized Uninstalling
            // text with the invariant culture.
            _uninstallingCallback = (x, y) =>
                UpdateStatus(new DeployStatus
                {
                    DeployAction = DeployAction.UpgradeAgent,
                    LastReceiveTime = DateTime.UtcNow,
                    MessageType = InstallMessageType.Log,
                    Progress = x,
                    Message = string.Format(CultureInfo.InvariantCulture, PushInstallLocalization.Uninstalling, y)
                });
        }

        /// <summary>
        /// Dispose pattern: false tells Dispose that the call comes from the finalizer and not from
        /// an explicit Dispose.
        /// </summary>
        ~DeployExecutorLinux()
        {
            Dispose(false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Template of description that represents the received timeout consequences.
        /// </summary>
        private static string InstallationTimeOutMessage
        {
            get
            {
                // Rebuilt on every read. Five localized lines are joined with Environment.NewLine,
                // and the result keeps a trailing newline.
                return PushInstallLocalization.TimeoutWaitingRemoteInstallationStatus + Environment.NewLine +
                       PushInstallLocalization.ThisErrorMayBeCausedByAnyOfTheFollowing + Environment.NewLine +
                       PushInstallLocalization.FirewallIsInterfering + Environment.NewLine +
                       PushInstallLocalization.TheRemoteMachineIsOffline + Environment.NewLine +
                       PushInstallLocalization.NetworkProblem + Environment.NewLine;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts process when deploying resources to the agent.
        /// And <see cref="InstallationTimeOutMessage"/> is set in it.
        /// </summary>
        /// <param name="parameters">Deploy settings</param>
        /// <exception cref="OperationCanceledException">if the user abort installation </exception>
        /// <exception cref="DeployException">if the deploy is failed</exception>
        public override void Deploy(DeployParameters parameters)
        {
            _logger.Debug("Start deploy process for machine '{0}'", parameters.HostName);

            // DeployParameters must be set before the checks and progress setup below, because
            // they and every later step read it from the instance.
            DeployParameters = parameters;
            VerifyNeedToPerformDeployAction();
            InitializeProgress(DeployParameters.DeployAction);

            UpdateStatus(new DeployStatus
            {
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.Log,
                Progress = 0,
                Message = PushInstallLocalization.PreparingForDeploy
            });

            // The linked source lets this method cancel the worker on timeout or error without
            // cancelling the caller's token. The worker only stops where DeployInternal checks the
            // token.
            var linkedCancelToken = parameters.CancellationToken.CreateLinkedSource();
            var task = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        DeployInternal(linkedCancelToken.Token);
                    }
                    catch (Exception ex)
                    {
                        // The exception text is published as a status with progress 100 before
                        // rethrowing. Because the task then faults, task.Wait below throws an
                        // AggregateException out of Deploy.
                        UpdateStatus(new DeployStatus
                        {
                            DeployAction = DeployAction.UpgradeAgent,
                            LastReceiveTime = DateTime.UtcNow,
                            MessageType = InstallMessageType.Log,
                            Progress = 100,
                            Message = ex.Message
                        });
                        throw;
                    }
                });

            // The first loop runs while the worker is still busy. Each WaitingTimeout slice
            // checks, in order, user cancellation, a receive timeout and any status marked
            // ExceptionThrown.
            while (!task.Wait(WaitingTimeout))
            {
                if (parameters.CancellationToken.IsCancellationRequested)
                {
                    task.IgnoreExceptions();
                    parameters.CancellationToken.ThrowIfCancellationRequested();
                }

                // This is a timeout measured from the newest status, not a total time limit.
                // Deploy fails only when no status has arrived for longer than ReceivedTimeout.
                if (DateTime.UtcNow - DeployStatuses.Last().LastReceiveTime > ReceivedTimeout)
                {
                    _logger.Error(InstallationTimeOutMessage);
                    task.IgnoreExceptions();
                    linkedCancelToken.Cancel();
                    throw new DeployException(InstallationTimeOutMessage);
                }

                var errorStatus =
                    DeployStatuses.FirstOrDefault(item => item.MessageType == InstallMessageType.ExceptionThrown);
                if (errorStatus != null)
                {
                    // The message is formatted twice: once with the localization culture for the
                    // exception, and once by the logger from the same format string.
                    var msg = SafeFormatter.Format(PushInstallLocalization.Culture,
                        PushInstallLocalization.ErrorDuringInstallation, errorStatus.Message);
                    _logger.Error(PushInstallLocalization.ErrorDuringInstallation, errorStatus.Message);
                    task.IgnoreExceptions();
                    linkedCancelToken.Cancel();
                    throw new DeployException(msg);
                }
            }

            // Once the worker has finished, this second loop waits until the newest status reports
            // 100. It applies the same cancellation, timeout and error checks, but there is no
            // worker left to cancel.
            while (DeployStatuses.Last().Progress < 100)
            {
                // Wait for when the agent is deployed
                parameters.CancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(WaitingTimeout);

                if (DateTime.UtcNow - DeployStatuses.Last().LastReceiveTime > ReceivedTimeout)
                {
                    _logger.Error(InstallationTimeOutMessage);
                    throw new DeployException(InstallationTimeOutMessage);
                }

                var errorStatus =
                    DeployStatuses.FirstOrDefault(item => item.MessageType == InstallMessageType.ExceptionThrown);
                if (errorStatus != null)
                {
                    _logger.Error(errorStatus.Message);
                    throw new DeployException(errorStatus.Message);
                }
            }

            _logger.Debug("Deploy finished.");
        }

        /// <summary>
        /// Execute installation resources to the agent.
        /// </summary>
        /// <param name="token"></param>
        /// <exception cref="Exception">if installation is failed</exception>
        /// <exception cref="OperationCanceledException">if the user abort installation</exception>
        private void DeployInternal(CancellationToken token)
        {
            // The connection is kept outside the try so that the finally block can release the
            // cached session even when OpenConnection or any later step throws.
            RemoteLinuxMachine remote = null;
            try
            {
                remote = OpenConnection();

                var isSomethingDone = false;

                // Downloading comes first and is tied to InstallAgent. With both InstallAgent and
                // UninstallAgent set, the order is download, uninstall, install, so the new files
                // are already on the host before the old agent is removed.
                if (DeployParameters.DeployAction.HasFlag(DeployAction.InstallAgent))
                {
                    UpdateStatus(new DeployStatus
                    {
                        DeployAction = DeployAction.InstallAgent,
                        LastReceiveTime = DateTime.UtcNow,
                        MessageType = InstallMessageType.Log,
                        Message = PushInstallLocalization.StartDownloadInstallationFiles,
                        Progress = 10
                    });
                    isSomethingDone = true;
                    DownloadInstallationFilesInternal(remote, token);
                    UpdateStatus(new DeployStatus
                    {
                        DeployAction = DeployAction.InstallAgent,
                        LastReceiveTime = DateTime.UtcNow,
                        MessageType = InstallMessageType.Log,
                        Message = PushInstallLocalization.FinishDownloadInstallationFiles,
                        Progress = 50
                    });
                }

                if (DeployParameters.DeployAction.HasFlag(DeployAction.UninstallAgent))
                {
                    UpdateStatus(new DeployStatus
                    {
                        DeployAction = DeployAction.UninstallAgent,
                        LastReceiveTime = DateTime.UtcNow,
                        MessageType = InstallMessageType.Log,
                        Message = PushInstallLocalization.StartUninstall,
                        Progress = 10
                    });
                    isSomethingDone = true;
                    UninstallInternal(remote, token);
                    UpdateStatus(new DeployStatus
                    {
                        DeployAction = DeployAction.UninstallAgent,
                        LastReceiveTime = DateTime.UtcNow,
                        MessageType = InstallMessageType.Log,
                        Message = PushInstallLocalization.FinishUninstall,
                        Progress = 100
                    });
                }

                // The install half runs after uninstall. Its progress resumes at 50, the value the
                // download step ended at.
                if (DeployParameters.DeployAction.HasFlag(DeployAction.InstallAgent))
                {
                    UpdateStatus(new DeployStatus
                    {
                        DeployAction = DeployAction.InstallAgent,
                        LastReceiveTime = DateTime.UtcNow,
                        MessageType = InstallMessageType.Log,
                        Message = PushInstallLocalization.StartInstall,
                        Progress = 50
                    });
                    isSomethingDone = true;
                    InstallInternal(remote, token);
                    UpdateStatus(new DeployStatus
                    {
                        DeployAction = DeployAction.InstallAgent,
                        LastReceiveTime = DateTime.UtcNow,
                        MessageType = InstallMessageType.Log,
                        Message = PushInstallLocalization.FinishInstall,
                        Progress = 100
                    });
                }

                // The wait step follows any install or uninstall. WaitForAgentOnline returns at
                // once when the WaitForServiceAvailable flag is not set, yet the 10 and 100
                // statuses around it are still published.
                if (isSomethingDone)
                {
                    UpdateStatus(new DeployStatus
                    {
                        DeployAction = DeployAction.WaitForServiceAvailable,
                        LastReceiveTime = DateTime.UtcNow,
                        MessageType = InstallMessageType.Log,
                        Message = PushInstallLocalization.WaitingForServiceAvailable,
                        Progress = 10
                    });
                    WaitForAgentOnline(remote, token);
                    UpdateStatus(new DeployStatus
                    {
                        DeployAction = DeployAction.WaitForServiceAvailable,
                        LastReceiveTime = DateTime.UtcNow,
                        MessageType = InstallMessageType.Log,
                        Message = PushInstallLocalization.WaitingForServiceAvailable,
                        Progress = 100
                    });
                }

                // Protection runs even when nothing was installed, so ProtectAgent alone is a
                // valid action.
                if (DeployParameters.DeployAction.HasFlag(DeployAction.ProtectAgent))
                {
                    isSomethingDone = true;
                    UpdateStatus(new DeployStatus
                    {
                        DeployAction = DeployAction.WaitForServiceAvailable,
                        LastReceiveTime = DateTime.UtcNow,
                        MessageType = InstallMessageType.Log,
                        Message = PushInstallLocalization.ProtectingRemoteMachine,
                        Progress = 10
                    });
                    ProtectAgent(DeployParameters, token);
                    UpdateStatus(new DeployStatus
                    {
                        DeployAction = DeployAction.WaitForServiceAvailable,
                        LastReceiveTime = DateTime.UtcNow,
                        MessageType = InstallMessageType.Log,
                        Message = PushInstallLocalization.AgentProtected,
                        Progress = 100
                    });
                }

                // A request with none of InstallAgent, UninstallAgent or ProtectAgent set ends
                // here. WaitForServiceAvailable alone does not count as an action.
                if (!isSomethingDone)
                {
                    throw new InvalidOperationException(PushInstallLocalization.NoActionPerformed);
                }
            }
            finally
            {
                if (remote != null)
                {
                    remote.ReleaseCached();
                }
            }
        }

        /// <summary>
        /// Download installation resources for agent from App software repository.
        /// </summary>
        /// <param name="remote"></param>
        /// <param name="token"></param>
        /// <exception cref="DeployException">if the download failed</exception>
        private void DownloadInstallationFilesInternal(IRemoteLinuxMachine remote, CancellationToken token)
        {
            _logger.Debug("Start download installation files to the agent '{0}'.", DeployParameters.HostName);
            token.ThrowIfCancellationRequested();

            // The version installed on this side decides which remote package set is fetched. Only
            // Major, Minor and Build are used below, so a revision number is dropped.
            Version version = UpdateManifest.GetInstalledVersion();

            token.ThrowIfCancellationRequested();

            // wget writes the script into /tmp, so the directory must exist before the download.
            if (!remote.DirectoryExists("/tmp"))
            {
                // Create tmp folder if it was removed during VM startup.
                remote.CreateDirectory("/tmp");
            }

            var url = string.Format(CultureInfo.InvariantCulture, DownloadLinkFormat,
                _whiteLabelingService.WhiteLabelingInfo.LinuxBucketWebAddress,
                new Version(version.Major, version.Minor, version.Build));
            var wgetName = "wget";
            var curlName = "curl";
            var packageNames = new[] {wgetName, curlName};
            // Both tools must be present, not just wget, which is the only one called here.
            // Missing names are joined with " ,", for example "wget ,curl".
            var notInstalled = packageNames.Where(packageName => !remote.PackageManager.CheckIfPackageInstalled(packageName)).ToList();

            if (notInstalled.Any())
            {
                throw new DeployException(
                    SafeFormatter.Format(PushInstallLocalization.Culture,
                        PushInstallLocalization.ErrorPackagesNotInstalled, string.Join(" ,", notInstalled)));
            }

            // With -O, wget saves the script to the fixed path. A non-zero exit code is treated as
            // failure, and the script output is not inspected.
            var res = remote.ExecuteCommand(string.Format(CultureInfo.InvariantCulture, "{0} {1} -O {2}",
                wgetName, url, ScriptFileName));

            if (res.ExitCode != 0)
            {
                throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture,
                    PushInstallLocalization.ErrorGettingDownloadScript));
            }

            // The try covers only the steps after a successful download. If chmod or the script
            // run fails, the script file is removed and the original exception is rethrown.
            try
            {
                res = remote.ExecuteCommand("chmod +x /tmp/downloader.sh");

                if (res.ExitCode != 0)
                {
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture,
                        PushInstallLocalization.ErrorModifyingPermissions));
                }

                // The script runs with the "repo" argument and the same three-part version.
                // InstallInternal then expects a local package at /tmp/repo-installer.<manager
                // type>, and nothing else in this class places it there.
                res = remote.ExecuteCommand(string.Format(
                    CultureInfo.InvariantCulture, "{0} repo {1}",
                    ScriptFileName, new Version(version.Major, version.Minor, version.Build)));

                if (res.ExitCode != 0)
                {
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture,
                        PushInstallLocalization.ErrorRepositoryDownload));
                }
            }
            catch
            {
                SafeDeleteFile(remote, ScriptFileName);
                throw;
            }

            _logger.Debug("The installation files has been downloaded to the agent '{0}'.", DeployParameters.HostName);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "I know what I'm doing!")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "I know what I'm doing!")]
        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase",
            Justification = "I'm not normilizing it!")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Too many specific exceptions")]
        private void InstallInternal(IRemoteLinuxMachine remote, CancellationToken token)
        {
            _logger.Debug("Start installation of agent '{0}'.", DeployParameters.HostName);

            // When the host is already known as a protected agent, its stored descriptor keeps the
            // same Id and HostUri. Only the credentials are replaced with the ones supplied for
            // this deploy.
            IProtectedAgent oldAgent = _agentsService.AgentsProvider.ProtectedAgents.FindByHostName(DeployParameters.HostName, null);

            if (oldAgent != null)
            {
                AgentDescriptor descriptor = new AgentDescriptor
                {
                    Id = oldAgent.Id,
                    HostUri = oldAgent.Descriptor.HostUri,
                    Credentials = new AgentCredentials
                    {
                        UserName = DeployParameters.Credentials.UserName,
                        Password = DeployParameters.Credentials.Password,
                    },
                };

                _agentsService.UpgradeAgentCredentials(descriptor);
            }

            // The file name follows the package-manager enum name in lower case. An enum value
            // named Foo, for example, gives /tmp/repo-installer.foo.
            var repositoryFileName = string.Format(CultureInfo.InvariantCulture, "/tmp/repo-installer.{0}",
                remote.PackageManagerType.ToString().ToLowerInvariant());
            try
            {
                token.ThrowIfCancellationRequested();

                //// Install repository file
                var repoResult = remote.PackageManager.InstallLocalPackage(repositoryFileName,
                    () => _waitingPackageManagerCallback(20), () => _installingCallback(25));

                if (repoResult.ExitCode != 0)
                {
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture,
                        PushInstallLocalization.ErrorRepositoryInstall));
                }

                // The repository file and script are deleted as soon as the repository is
                // installed. The finally block repeats this through SafeDeleteFile, which first
                // checks that the file exists, so a second pass does no harm.
                remote.DeleteFile(repositoryFileName);
                remote.DeleteFile(ScriptFileName);
                UpdateStatus(new DeployStatus
                {
                    DeployAction = DeployAction.InstallAgent,
                    LastReceiveTime = DateTime.UtcNow,
                    MessageType = InstallMessageType.Log,
                    Progress = 30,
                    Message = PushInstallLocalization.Installing
                });

                // This is checked before installing, so later configuration runs only on a
                // first-time install. An already installed agent that is upgraded keeps its
                // existing configuration.
                var installRequired = !remote.PackageManager.CheckIfPackageInstalled(_whiteLabelingService.WhiteLabelingInfo.AgentPackageNameLinux);
                token.ThrowIfCancellationRequested();
                // The caches of the white-label repository are refreshed so the agent package just
                // made available can be resolved.
                remote.PackageManager.RefreshCaches(_whiteLabelingService.WhiteLabelingInfo.SoftwareRepositoryNameLinux);
                var installResult = remote.PackageManager.InstallPackage(_whiteLabelingService.WhiteLabelingInfo.AgentPackageNameLinux,
                    () => _waitingPackageManagerCallback(40),
                    () => _installingCallback(50));

                _logger.Info(
                    "Finished installing package '{1}' from repository.{0}" +
                    "Output: {2}{0}Errors: {3}",
                    Environment.NewLine,
                    _whiteLabelingService.WhiteLabelingInfo.AgentPackageNameLinux,
                    installResult.ExitSignal, installResult.ErrorMessage);

                if (installResult.ExitCode != 0)
                {
                    throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture,
                        PushInstallLocalization.ErrorAgentInstall));
                }

                UpdateStatus(new DeployStatus
                {
                    DeployAction = DeployAction.InstallAgent,
                    LastReceiveTime = DateTime.UtcNow,
                    MessageType = InstallMessageType.Log,
                    Progress = 70,
                    Message = PushInstallLocalization.Installing
                });

                if (installRequired)
                {
                    // "manual" is the fallback store when listing stores fails. On success, the
                    // trimmed output is cut at the first "/": "  abc/def  " becomes "abc". Output
                    // that starts with "/" has index 0 and is kept whole.
                    string certificateStore = "manual";
                    var getStoresResult = remote.ExecuteCommand(string.Format(CultureInfo.InvariantCulture, "{0} -f list",
                        _whiteLabelingService.WhiteLabelingInfo.ConfigurationUtilityNameLinux));
                    if (getStoresResult.ExitCode == 0)
                    {
                        certificateStore = getStoresResult.ExitSignal.Trim();
                        var separatorIndex = certificateStore.IndexOf(@"/", StringComparison.Ordinal);
                        if (separatorIndex > 0)
                        {
                            certificateStore = certificateStore.Substring(0, separatorIndex);
                        }
                    }

                    token.ThrowIfCancellationRequested();
                    // The user name and store are single-quoted for the remote shell. The port is
                    // an integer from the parameters, so it is inserted unquoted.
                    var configureResult = remote.ExecuteCommand(
                        string.Format(CultureInfo.InvariantCulture, "{0} -p {1} -u {2} -f {3} -m all -s",
                            _whiteLabelingService.WhiteLabelingInfo.ConfigurationUtilityNameLinux, DeployParameters.Port,
                            QuoteShellArgument(DeployParameters.Credentials.UserName),
                            QuoteShellArgument(certificateStore)));

                    _logger.Info(
                        "Finished configuring agent software.{0}" +
                        "Output: {1}{0}Errors: {2}",
                        Environment.NewLine,
                        configureResult.ExitSignal, configureResult.ErrorMessage);

                    if (configureResult.ExitCode != 0)
                    {
                        throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture,
                            PushInstallLocalization.ErrorConfigurationFailed));
                    }
                }

                UpdateStatus(new DeployStatus
                {
                    DeployAction = DeployAction.InstallAgent,
                    LastReceiveTime = DateTime.UtcNow,
                    MessageType = InstallMessageType.Log,
                    Progress = 90,
                    Message = PushInstallLocalization.Installing
                });
            }
            catch (Exception e)
            {
                // On any failure, the agent package and then the runtime package are removed if
                // present, and the original exception is rethrown. A failed install therefore does
                // not leave a half-configured agent behind.
                _logger.InfoException(e, "Failed to deploy agent.");

                if (remote.PackageManager.CheckIfPackageInstalled(_whiteLabelingService.WhiteLabelingInfo.AgentPackageNameLinux))
                {
                    var removeAgentResult = remote.PackageManager.RemovePackage(
                        _whiteLabelingService.WhiteLabelingInfo.AgentPackageNameLinux,
                        () => _waitingPackageManagerCallback(90),
                        () => _uninstallingCallback(90, _whiteLabelingService.WhiteLabelingInfo.AgentPackageNameLinux));

                    _logger.Info("Finished removing package '{1}'.{0}Output: {2}{0}Errors: {3}", Environment.NewLine,
                        _whiteLabelingService.WhiteLabelingInfo.AgentPackageNameLinux, removeAgentResult.ExitSignal, removeAgentResult.ErrorMessage);
                }

                if (remote.PackageManager.CheckIfPackageInstalled(_whiteLabelingService.WhiteLabelingInfo.MonoPackageNameLinux))
                {
                    var removeMonoResult = remote.PackageManager.RemovePackage(
                        _whiteLabelingService.WhiteLabelingInfo.MonoPackageNameLinux,
                        () => _waitingPackageManagerCallback(90),
                        () => _uninstallingCallback(90, _whiteLabelingService.WhiteLabelingInfo.MonoPackageNameLinux));

                    _logger.Info("Finished removing package '{1}'.{0}Output: {2}{0}Errors: {3}", Environment.NewLine,
                        _whiteLabelingService.WhiteLabelingInfo.MonoPackageNameLinux, removeMonoResult.ExitSignal, removeMonoResult.ErrorMessage);
                }

                throw;
            }
            finally
            {
                // These run on success and on failure. SafeDeleteFile swallows its own errors, so
                // cleanup cannot replace an exception that is already propagating.
                SafeDeleteFile(remote, repositoryFileName);
                SafeDeleteFile(remote, ScriptFileName);
            }

            _logger.Debug("Finished installation of agent '{0}'.", DeployParameters.HostName);
        }

        private void WaitForAgentOnline(IRemoteLinuxMachine remote, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            // The wait is optional even though DeployInternal always calls this method after
            // install or uninstall. Only the WaitForServiceAvailable flag enables it.
            if (!DeployParameters.DeployAction.HasFlag(DeployAction.WaitForServiceAvailable))
                return;

            _logger.Debug("Waiting for allow to wait reboot");
            token.ThrowIfCancellationRequested();
            // The host name is passed twice, and the agent port is narrowed to uint. The
            // descriptor supplies the URI and credentials for the client used to poll the agent.
            var descr = AgentDescriptor.GetProtectedAgentDescriptor(DeployParameters.Credentials.UserName,
                    DeployParameters.Credentials.PasswordDecrypted, DeployParameters.HostName, DeployParameters.HostName,
                    (uint)DeployParameters.Port, DeployParameters.SshPort, true);
            var agentClient = _agentClientFactory.Create(descr.HostUri, descr.Credentials);

            // IMPORTANT: Wait while important services will be ready.
            WaitingForAgentServiceOnline(remote, token);
            // The service must be confirmed running before this status is sent. Agent reachability
            // is then polled through the client.
            UpdateStatus(new DeployStatus
            {
                DeployAction = DeployAction.WaitForServiceAvailable,
                LastReceiveTime = DateTime.UtcNow,
                MessageType = InstallMessageType.Log,
                Message = PushInstallLocalization.WaitingForServiceAvailable,
                Progress = 70
            });

            // Waiting for protecting lists initialization
            // after the service was restarted.
            DeployParameters.AgentId = WaitingForReachableAgent(agentClient, token);
        }

        private RemoteLinuxMachine OpenConnection()
        {
            var parameters = new SshSessionParameters
            {
                Host = DeployParameters.HostName,
                Password = DeployParameters.Credentials.PasswordDecrypted,
                Port = DeployParameters.SshPort,
                UserName = DeployParameters.Credentials.UserName
            };

            // The session comes from a cache keyed on these parameters and elevates through sudo.
            // DeployInternal pairs this call with ReleaseCached.
            return RemoteLinuxMachine.GetCached(parameters, SshChannelType.TerminalSession, ElevationRequestStrategy.UseSudo);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Need to catch all exception types.")]
        private static void SafeDeleteFile(IRemoteLinuxMachine remote, string filename)
        {
            try
            {
                // The existence check avoids an error for files that were already removed, as
                // InstallInternal does before its finally block runs.
                if (remote.FileExists(filename))
                    remote.DeleteFile(filename);
            }
            catch (Exception exception)
            {
                // Cleanup failures are only logged as warnings. Callers use this method inside
                // catch and finally blocks, where a new exception would hide the original one.
                _logger.WarnException(exception, "Error during delete '{0}'. Skipping...", filename);
            }
        }

        private static string QuoteShellArgument(string value)
        {
            // Null gives an empty string, which adds no word to the command line.
            if (value == null)
                return string.Empty;

            // Each single quote is closed, escaped and reopened, so the value reaches the shell as
            // one literal word. For example, O'Brien becomes 'O'\''Brien'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        #endregion
    }
}
