using System.IO;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Contracts.Settings;
using Xunit;

namespace Replay.Core.Tests.P11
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
    }
}
