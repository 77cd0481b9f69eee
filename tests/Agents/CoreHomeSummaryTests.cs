/*
 * Checks that the Core home summary reports the same volumes as the Core metadata service reads
 * for the current machine, matched by display name and in the same order, and that the processor
 * architecture is set.
 */
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.StatusSummary;
using Replay.Core.Tests.Jobs;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// The summary of the machine the started Core runs on, as its home page shows it.
    /// </summary>
    public class CoreHomeSummaryTests
    {
        [Fact]
        public void TheCoreHomeListsThisMachinesVolumesAndArchitecture()
        {
            StartedCoreWithDatabase.Run(() =>
            {
                var summary = Container.Current.Resolve<IStatusSummaryService>().SelectCoreHomeInfo().CoreSummaryMetadata;
                var current = Container.Current.Resolve<ICoreMetadataService>().GetCurrent(CancellationToken.None);

                // Requiring at least one volume keeps the sequence comparison below from passing
                // on two empty lists.
                Assert.NotEmpty(summary.Volumes);
                Assert.Equal(current.Volumes.Select(x => x.DisplayName), summary.Volumes.Select(x => x.DisplayName));
                Assert.NotEqual(ProcessorArchitecture.NotSet, summary.OSArchitecture);
            });
        }
    }
}
