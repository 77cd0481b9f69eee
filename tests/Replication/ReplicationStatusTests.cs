using System;
using Replay.Common.Ioc;
using Replay.Core.Implementation;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    /// <summary>
    /// The status of a target Core, as a pairing request or demand to another Core makes it in the started Core.
    /// </summary>
    public class ReplicationStatusTests
    {
        [Fact]
        public void ATargetCoreAddedByPairingShowsItsStatus()
        {
            StartedCore.Run(() =>
            {
                var target = Container.Current.Resolve<IRemoteSlaveCoreFactory>().Create(new Uri("https://localhost:1/target/"), TimeSpan.FromMinutes(1), true);

                Assert.Empty(target.GetInfo(false).Agents);
                Assert.Empty(target.GetSummaryInfo().Agents);
            });
        }
    }
}
