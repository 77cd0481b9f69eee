using System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Export;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// The export queue's configuration in the started Core: a refused value is told with its text filled in.
    /// </summary>
    public class ExportQueueConfigurationTests
    {
        [Fact]
        public void ZeroConcurrentExportsIsRefusedWithTheValueInItsMessage()
        {
            StartedCore.Run(() =>
            {
                var error = Assert.Throws<ArgumentOutOfRangeException>(() =>
                    Container.Current.Resolve<IExportQueueService>().WriteConfiguration(new ExportQueueServiceConfiguration { MaxConcurrentExports = 0 }));

                Assert.Contains("'0'", error.Message);
                Assert.DoesNotContain("{", error.Message);
            });
        }
    }
}
