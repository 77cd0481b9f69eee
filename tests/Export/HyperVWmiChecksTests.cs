using System;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.Ioc;
using Replay.Core.Contracts.HyperV;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// The checks of a Hyper-V host in the started Core go through WMI, which Mono doesn't have: they end in a WmiException.
    /// </summary>
    public class HyperVWmiChecksTests
    {
        [Fact]
        public void AHyperVHostCheckFailsWithAWmiException()
        {
            StartedCore.Run(() =>
            {
                var credential = new HyperVCredential { HostName = Environment.MachineName, UserName = "admin", PasswordDecrypted = "secret" };

                var error = Assert.Throws<WmiException>(() => Container.Current.Resolve<IHyperVService>().ValidateHyperVServer(credential));

                Assert.IsType<NotImplementedException>(error.InnerException);
            });
        }

        [Fact]
        public void AConnectionToAHostOfEitherVersionFailsWithAWmiException()
        {
            StartedCore.Run(() =>
            {
                var factory = Container.Current.Resolve<IHyperVWmiConnectionFactory>();

                // A known version connects to its namespace; an unknown one tries both, then keeps a connection to neither.
                Assert.Throws<WmiException>(() => factory.Create("hv01", "admin", "secret", HyperVVersion.Version3));
                Assert.Throws<WmiException>(() => factory.Create("hv01", "admin", "secret", HyperVVersion.Unknown));
            });
        }
    }
}
