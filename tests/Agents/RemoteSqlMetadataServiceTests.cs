using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Implementation.ApplicationSupport;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Reading SQL Server metadata inside an agentless virtual machine, and testing a SQL connection, when
    /// the guest has no SQL Server listening.
    /// </summary>
    public class RemoteSqlMetadataServiceTests
    {
        /// <summary>
        /// Shared by both SQL tests; only the default credentials are filled in, the user sa with a
        /// password.
        /// </summary>
        private static readonly MetadataCredentials Credentials = new MetadataCredentials
        {
            DefaultCredentials = new BaseCredentials { UserName = "sa", PasswordDecrypted = "secret" }
        };

        private readonly RemoteVolumeMetadataService _service = new RemoteVolumeMetadataService(
            new Fake<IWmiWrapperFactory>().Object,
            new Fake<IRemoteExchangeMetadataService>().Object,
            new RemoteSqlMetadataService());

        [Fact]
        public void UnreachableDefaultInstanceIsListedNotRunningWithItsError()
        {
            var guest = new Fake<IWmiWrapper>().Returns("get_HostName", "127.0.0.1").Object;

            // Result blocks on the task and would throw if the task faulted, so reaching the
            // assertions shows the connection failure was caught inside.
            var metadata = _service.StartGetApplicationMetadata<SqlMetadata>(guest, new[] { "127.0.0.1" }, Credentials).Result;

            var instance = metadata.Instances.Single();
            // Even when it cannot be reached, the default instance is listed under its default
            // name, marked not running and carrying its error.
            Assert.Equal(RemoteSqlMetadataService.DefaultInstanceName, instance.Name);
            Assert.False(instance.IsRunning);
            Assert.NotNull(instance.MetadataError);
        }

        [Fact]
        public void TestingAConnectionToAGuestWithoutSqlServerFails()
        {
            // ThrowsAny accepts any exception type, so the test does not pin down which one the
            // failed connection raises.
            Assert.ThrowsAny<System.Exception>(() => _service.TestSqlConnection("127.0.0.1", Credentials, "MSSQLSERVER"));
        }
    }
}

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Reading Exchange metadata inside an agentless virtual machine when its directory cannot be reached:
    /// the metadata carries the error instead of failing the metadata refresh.
    /// </summary>
    public class RemoteExchangeMetadataServiceTests
    {
        [Fact]
        public void UnreachableDirectoryLeavesItsErrorInTheMetadata()
        {
            var service = new RemoteVolumeMetadataService(
                new Fake<IWmiWrapperFactory>().Object,
                new RemoteExchangeMetadataService(),
                new Fake<IRemoteSqlMetadataService>().Object);
            var guest = new Fake<IWmiWrapper>().Returns("get_HostName", "127.0.0.1").Object;
            var credentials = new MetadataCredentials { ExchangeCredentials = new BaseCredentials { UserName = "administrator", PasswordDecrypted = "secret" } };

            var metadata = service.StartGetApplicationMetadata<ExchangeMetadata>(guest, new[] { "127.0.0.1" }, credentials).Result;

            // The directory failure reads as Exchange not being installed, with the details kept
            // in ErrorDetails.
            Assert.False(metadata.IsExchangeInstalled);
            Assert.NotNull(metadata.ErrorDetails);
        }
    }
}
