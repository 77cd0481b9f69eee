/*
 * Inside a started Core, changes the log target settings through the container's LoggingService.
 * It then builds a second LoggingService over the same configuration service and checks that it
 * reads back the archive size and file count.
 */
using Replay.Common.Ioc;
using Replay.Core.Contracts.Logging;
using Replay.Core.Implementation.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Core.Tests.Start
{
    public class LoggingConfigurationTests
    {
        [Fact]
        public void LogTargetSettingsChangedAreWhatTheLoggingServiceReadsWhenItStartsAgain()
        {
            StartedCore.Run(() =>
            {
                // 30L keeps the product in long, giving 31,457,280 bytes (30 MiB).
                Container.Current.Resolve<LoggingService>().ChangeLogTargetSettings(new LogTargetSettings { ArchiveAboveSize = 30L * 1024 * 1024, MaxArchiveFiles = 7 });

                // The using block disposes the second service once the check is done.
                using (var restarted = new LoggingService(Container.Current.Resolve<IConfigurationService>()))
                {
                    var stored = restarted.ReadConfiguration().LogTargetSettings;
                    Assert.Equal(7, stored.MaxArchiveFiles);
                    Assert.Equal(30L * 1024 * 1024, stored.ArchiveAboveSize);
                }
            });
        }
    }
}
