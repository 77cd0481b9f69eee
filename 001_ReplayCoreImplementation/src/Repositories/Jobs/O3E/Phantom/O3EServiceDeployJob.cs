/*
 * Runs the install, reinstall or upgrade of the O3E service on one host as a child background job.
 * Every step reads its settings from the deploy session found by Request.DeploySessionId.
 * InitializeJobInternal only sets the summary and log text. Deploy then calls
 * ExecuteDeployActions, which runs the service action and creates or rewrites the server record,
 * and then AdjustO3EBackendSettingsToOptimalAndStartServices, which tunes, restarts and reconnects
 * to that server. On failure Deploy undoes what it can and rethrows, and the session is torn down
 * whether the job succeeds or fails.
 */
using System;
using System.Linq;
using System.Security;
using Replay.Common.Implementation.Utilities;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    /// <summary>
    /// The job cannot be cancelled, and its progress is reported in percent.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.O3EServiceDeploy, IsCancelable = false, JobKind = BackgroundJobKind.Regular,
        JobProgressUnitName = "percent")]
    public class O3EServiceDeployJob : ChildBackgroundJob, IO3EServiceDeployJob
    {
        public O3EServiceDeployJob(O3EServiceDeployJobRequest request) : base(request)
        {
        }

        [ExternalDependency]
        public IO3EServiceDeploySessionsManager O3EDeploySessionManager { get; set; }

        [ExternalDependency]
        public Contracts.O3E.Phantom.ServerManagement.IO3EServerService O3EServerService { get; set; }

        [ExternalDependency]
        public IO3ERepositoryService O3ERepositoryService { get; set; }

        public O3EServiceDeployJobRequest Request => (O3EServiceDeployJobRequest) base.Request;

        protected override Action JobActionInternal => Deploy;

        protected override void InitializeJobInternal()
        {
            // The host name comes from the session here, but ExecuteDeployActions later looks the
            // server up by resolved IP address, so the version shown may differ from the server
            // record that ends up being used.
            var hostName = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.HostName;
            var server = this.O3EServerService.FindServerByHostName(hostName);
            // If no server is registered for this host name or it has no version info, the summary
            // shows the localized Unknown text instead of a version.
            var o3EVersionString = server != null && server.VersionInfo != null
                ? server.VersionInfo.Version.ToString()
                : O3ELocalization.Unknown;
            var installerVersion = this.O3EDeploySessionManager.GetVersionFromInstaller();
            var installerVersionString = installerVersion != null ? installerVersion.ToString() : O3ELocalization.Unknown;
            // Only Upgrade mode gets the "from version to version" summary; Install and Reinstall
            // both use the plain deploy text that names only the host.
            if (O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.ServiceDeployMode ==
                O3EServiceDeployMode.Upgrade)
            {
                this.Summary = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceUpgrade, hostName,
                    o3EVersionString, installerVersionString);
                this.Logger.Info("Upgrading RDS server on host: '{0}' from '{1}' to '{2}'", hostName,
                    o3EVersionString, installerVersionString);
            }
            else
            {
                this.Summary = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceDeploy, hostName);
                this.Logger.Info("Deploying RDS server of version '{0}' on host '{1}'", installerVersionString, hostName);
            }
        }

        /// <summary>
        /// Deploy is the job action. serverId stays Guid.Empty if ExecuteDeployActions throws, so
        /// the server record is deleted only when that step succeeded and the later backend
        /// adjustment failed.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok")]
        private void Deploy()
        {
            var serverId = Guid.Empty;
            try
            {
                serverId = this.ExecuteDeployActions();
                this.AdjustO3EBackendSettingsToOptimalAndStartServices(serverId);
            }
            catch (Exception ex)
            {
                // The installed service is removed only for a fresh Install whose service exists
                // by now. Reinstall and Upgrade leave the host as the failed step left it.
                if (this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.ServiceDeployMode == O3EServiceDeployMode.Install &&
                    this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).CheckServiceExists())
                {
                    // A failure during cleanup is only logged, so the original exception still
                    // reaches the caller.
                    try
                    {
                        this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).RemoveService();
                    }
                    catch (Exception ex1)
                    {
                        this.Logger.ErrorException(ex1, "Failed to cleanup deployed service.");
                    }
                }

                // The record is deleted in Install and Reinstall modes whenever an id was
                // returned, even when that id belonged to a server record that already existed.
                // Upgrade always keeps the record.
                if (serverId != Guid.Empty && this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.ServiceDeployMode !=
                    O3EServiceDeployMode.Upgrade)
                {
                    this.O3EServerService.DeleteServer(serverId);
                }

                var errorMessage = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.ServiceDeployMode ==
                                   O3EServiceDeployMode.Reinstall
                    ? "Failed to reinstall existing O3E service on host: {0}"
                    : "Failed to deploy O3E service to {0}.";
                this.Logger.ErrorException(ex, errorMessage, this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.HostName);
                // The bare throw rethrows the original exception with its stack trace after the
                // cleanup and logging.
                throw;
            }
            finally
            {
                // The session is torn down on success and failure alike. The parent upgrade job
                // tears down the same session id in its own finally block.
                O3EDeploySessionManager.TeardownInstallationSession(Request.DeploySessionId);
            }
        }

        /// <summary>
        /// Runs the service action for the session's mode, then returns the id of the server record
        /// for the host, creating the record if none matches. Mode values other than the three
        /// listed run no service action but still reach the server record step.
        /// </summary>
        private Guid ExecuteDeployActions()
        {
            switch (O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.ServiceDeployMode)
            {
                // Reinstall removes the old service before deploying again, and Phase is updated
                // before each step so progress reflects the step currently running.
                case O3EServiceDeployMode.Reinstall:
                    this.Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.UninstallExistingRepositoryService);
                    this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).RemoveService();
                    this.Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceDeploying);
                    this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).DeployService();
                    break;
                case O3EServiceDeployMode.Upgrade:
                    this.Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceUpgrading);
                    this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).UpgradeService();
                    break;
                case O3EServiceDeployMode.Install:
                    this.Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceDeploying);
                    this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).DeployService();
                    break;
            }

            // A local host is registered under the machine's local IP and any other host under its
            // resolved IP address, so server records are matched by IP rather than by the name the
            // user typed.
            var isLocalHost = NetworkHelper.IsLocalHostStatic(this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.HostName);
            var ipAddress = isLocalHost ? NetworkHelper.GetLocalIPStatic() : NetworkHelper.GetIPAddress(this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.HostName);
            var server = this.O3EServerService.FindServerByHostName(ipAddress);
            if (server == null)
            {
                // With invalid session credentials, the new record gets the fixed default O3E user
                // name and password instead of the session's values.
                var credentialsValid = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.AreCredentialsValid();

                // A new record always gets a fresh ServerId and OstPort 0. Its three repository
                // paths come straight from the session configuration.
                var newServerConfiguration = new O3EServerConfiguration
                {
                    HostName = ipAddress,
                    AdminUserName = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.FullUserName,
                    AdminPassword = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.Password,
                    OSPort = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.Port,
                    O3EUserName = credentialsValid
                        ? this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.O3EUserName
                        : "backup_user", // Default
                    O3EPassword = credentialsValid ? this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.Password : "<default-password>", // Default
                    OstPort = 0,
                    OperationSystem = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.TargetOperationSystem,
                    ServerId = Guid.NewGuid(),
                    MachineHostName = NetworkHelper.GetHostName(ipAddress),
                    RepositoryPathInfo = new O3ERepositoryPathInfo
                    {
                        RepositoryPath = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.O3EVolumePath,
                        DictionaryPath = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.DictionaryFilePath,
                        JournalsPath = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.JournalVolumePath
                    }
                };

                // The returned id is the one generated above, because CreateServer receives that
                // same configuration object.
                this.O3EServerService.CreateServer(newServerConfiguration, true);
                return newServerConfiguration.ServerId;
            }

            // The session's O3E credentials replace the stored ones only when they are valid and
            // the stored user name and password are each null or equal to the fixed defaults,
            // ignoring case. Custom credentials already stored are kept.
            var credentialsValid1 = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.AreCredentialsValid()
                && (server.Configuration.O3EUserName == null || string.Equals(server.Configuration.O3EUserName, "backup_user", StringComparison.OrdinalIgnoreCase))
                && (server.Configuration.O3EPassword == null || string.Equals(server.Configuration.O3EPassword, "<default-password>", StringComparison.OrdinalIgnoreCase));

            // The existing record's configuration is replaced as a whole. Admin account, port, OS
            // and paths come from the session, and the existing ServerId is kept unless it is an
            // empty Guid, in which case a new one is generated.
            server.Configuration = new O3EServerConfiguration
            {
                HostName = ipAddress,
                AdminUserName = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.FullUserName,
                AdminPassword = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.Password,
                OSPort = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.Port,
                O3EUserName = credentialsValid1
                    ? this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.O3EUserName
                    : server.Configuration.O3EUserName,
                O3EPassword = credentialsValid1 ? this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.Password :
                    server.Configuration.O3EPassword,
                OstPort = 0,
                OperationSystem = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.TargetOperationSystem,
                ServerId = server.Configuration.ServerId == default(Guid) ? Guid.NewGuid() : server.Configuration.ServerId,
                MachineHostName = NetworkHelper.GetHostName(ipAddress),
                RepositoryPathInfo = new O3ERepositoryPathInfo
                {
                    RepositoryPath = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.O3EVolumePath,
                    DictionaryPath = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.DictionaryFilePath,
                    JournalsPath = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.JournalVolumePath
                }
            };
            return server.Configuration.ServerId;
        }

        /// <summary>
        /// Tunes host settings, restarts services, waits until the service answers, optionally
        /// creates the custom login user, opens a session and reanimates the hosted repositories.
        /// The server must already be in Servers under serverId, which ExecuteDeployActions
        /// ensures.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This method should not throw")]
        private void AdjustO3EBackendSettingsToOptimalAndStartServices(Guid serverId)
        {
            this.Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.AdjustingO3EBackendSettings);
            var server = this.O3EServerService.Servers[serverId];
            server.UpdateHostEnvironmentSettings();
            server.RestartServices();
            try
            {
                // The wait first uses the credentials stored on the server record. An
                // authentication failure means the service still accepts only the defaults, so the
                // wait is retried with the default credentials for the host. Any other error
                // propagates.
                this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).WaitForServiceAvailable(server.Configuration.O3ECredentials);
            }
            catch (O3EException ser) when (ser.ErrorCode == ErrorCode.AuthenticationFailure)
            {
                this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).WaitForServiceAvailable(O3ECredentials.DefaultCredentials(server.Configuration.HostName));
            }
            // The custom user is created only after the service is reachable and before
            // InitializeSession, so the session uses the login that results from this step.
            if (O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.ChangeLoginCredentialsRequires)
            {
                this.Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.ChangingServiceLoginCredentials);
                this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).CreateCustomUser();
            }
            this.O3EServerService.Servers[serverId].InitializeSession();

            // Each hosted repository is reanimated on its own. A failure is logged at debug level
            // and does not stop the others or fail the job.
            foreach (var j in this.O3EServerService.Servers[serverId].HostedRepositories.Cast<IO3ERepositoryInternal>())
            {
                try
                {
                    j.Reanimate();
                }
                catch (Exception)
                {
                    this.Logger.Debug("Failed to reanimate repository with name '{0}' and id '{1}'", j.Name, j.Id);
                }
            }
        }
    }
}
