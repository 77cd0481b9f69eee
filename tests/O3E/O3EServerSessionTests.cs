using System;
using System.IO;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Implementation;
using Replay.Core.Implementation.O3E.ServerManagement;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// Availability of a storage server: a server whose session can't be opened is reported unusable (the status
    /// observers and the repository service ask this on each check) instead of failing the caller.
    /// </summary>
    public class O3EServerSessionTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p4-session-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void AServerWithoutSessionIsNotUsable()
        {
            var configuration = new O3EServerConfiguration { ServerId = Guid.NewGuid(), HostName = "127.0.0.1", O3EUserName = "user", O3EPassword = "secret" };
            var server = new O3EServer(new ConfigurationService(_folder), configuration, null, new O3ESessionFactory());

            Assert.False(server.ValidateAndFixSessionIfNeeded());
            Assert.Null(server.Session);
        }

        [Fact]
        public void OpeningTheSessionDirectlyReportsTheFailure()
        {
            var configuration = new O3EServerConfiguration { ServerId = Guid.NewGuid(), HostName = "127.0.0.1", O3EUserName = "user", O3EPassword = "secret" };
            var server = new O3EServer(new ConfigurationService(_folder), configuration, null, new O3ESessionFactory());

            Assert.Throws<O3EException>(() => server.InitializeSession());
        }
    }
}
