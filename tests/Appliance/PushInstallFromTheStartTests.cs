using System;
using System.IO;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Ioc;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Contracts.Settings;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    /// <summary>
    /// The push install of the started Core takes the version to deploy from the agent installer laid beside the Core.
    /// </summary>
    public class PushInstallFromTheStartTests
    {
        [Fact]
        public void TheVersionToDeployIsReadFromTheAgentInstallerBesideTheCore()
        {
            StartedCore.Run(() =>
            {
                var pushInstallService = Container.Current.Resolve<IPushInstallService>();
                var installPath = Container.Current.Resolve<ICoreSettingsService>().ReadConfiguration().InstallPath;

                // No agent installer is shipped here: the push install looks for it in the Core's install folder.
                var error = Assert.Throws<FileNotFoundException>(() => pushInstallService.DetermineLatestAvailableVersion(OperatingSystemFamily.Windows));

                Assert.Contains(Path.Combine(installPath, "AgentInstaller.exe"), error.Message);
            });
        }

        [Fact]
        public void AMachineThatCantBeReachedOrHasNoNameFailsTheCheck()
        {
            StartedCore.Run(() =>
            {
                var pushInstallService = Container.Current.Resolve<IPushInstallService>();
                var credentials = new BaseCredentials { UserName = "user", Password = "password", PasswordDecrypted = "password" };

                // Neither WMI nor SSH answers on this machine's free port: no family is found.
                var unreachable = new MachineInfo { HostName = "localhost", SshPort = (uint)StartedCore.GetFreePort(), Credentials = credentials };
                Assert.Throws<InvalidOperationException>(() => pushInstallService.ValidateMachine(unreachable));
                Assert.Throws<InvalidOperationException>(() => pushInstallService.ValidateMachine(new MachineInfo { HostName = string.Empty, Credentials = credentials }));
            });
        }
    }
}
