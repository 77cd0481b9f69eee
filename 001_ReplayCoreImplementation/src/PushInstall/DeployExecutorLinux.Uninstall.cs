/*
 * Uninstalls the agent package from a Linux machine through its package manager. When the
 * white-labeled package is absent it returns quietly. Otherwise it removes the package, reports
 * progress through the callbacks and turns a nonzero exit code into a DeployException.
 */
using System;
using System.Threading;
using Replay.Common.SSHClient;
using Replay.Core.Contracts.PushInstall;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.PushInstall
{
    public partial class DeployExecutorLinux
    {
        /// <summary>
        /// Removes the agent package from the machine (nothing to do when it is not installed); a
        /// package manager that fails the removal fails the uninstall.
        /// </summary>
        private void UninstallInternal(IRemoteLinuxMachine remote, CancellationToken token)
        {
            string packageName = _whiteLabelingService.WhiteLabelingInfo.AgentPackageNameLinux;
            // An absent package counts as success, so running the uninstall twice does not fail.
            if (!remote.PackageManager.CheckIfPackageInstalled(packageName))
            {
                _logger.Info("The package '{0}' is not installed on '{1}'; nothing to uninstall.", packageName, DeployParameters.HostName);
                return;
            }

            // Cancellation is honoured only before the removal starts; the token is not passed to
            // RemovePackage.
            token.ThrowIfCancellationRequested();
            var removeResult = remote.PackageManager.RemovePackage(
                packageName,
                () => _waitingPackageManagerCallback(20),
                () => _uninstallingCallback(30, packageName));

            _logger.Info("Finished removing package '{1}'.{0}Output: {2}{0}Errors: {3}", Environment.NewLine,
                packageName, removeResult.ExitSignal, removeResult.ErrorMessage);

            // The exit code alone decides failure; error text that comes with exit code 0 is only
            // logged.
            if (removeResult.ExitCode != 0)
            {
                throw new DeployException(SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.FailedToRemoveProduct, packageName));
            }
        }
    }
}
