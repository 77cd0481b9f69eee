/*
 * Checks ExchangeMountChecker against a faked Exchange service and a faked mailbox restore
 * service, whose recorded calls give the order of the steps. The configuration returns a 5-minute
 * timeout, which becomes the timeout of OpenDatabase.
 */
using System;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.MailboxRestore;
using Replay.Core.Implementation.Exchange.MountabilityChecks;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The mountability check of one Exchange database: the mailbox restore host opens it within the configured time
    /// and closes it again.
    /// </summary>
    public class ExchangeMountCheckerTests
    {
        private readonly Fake<IExchangeService> _exchangeService = new Fake<IExchangeService>();
        private readonly Fake<IMailboxRestoreService> _mailboxRestore = new Fake<IMailboxRestoreService>();

        public ExchangeMountCheckerTests()
        {
            // Read on each check; 5 minutes here becomes TimeSpan.FromMinutes(5) as the third
            // OpenDatabase argument.
            _exchangeService.Returns("ReadConfiguration", new ExchangeServiceConfiguration { MountabilityCheckingProcessTimeoutMinutes = 5 });
        }

        [Fact]
        public void ADatabaseOfUnknownVersionIsIdentifiedVerifiedOpenedWithTheConfiguredTimeoutAndClosed()
        {
            var database = new MrDatabase { Id = Guid.NewGuid() };
            object timeout = null;
            object closedId = null;
            _mailboxRestore.Returns("GetExchangeVersion", ExchangeServerVersion.Exchange2013);
            _mailboxRestore.On("OpenDatabase", args => { timeout = args[2]; return database; });
            _mailboxRestore.On("CloseDatabase", args => { closedId = args[0]; return null; });
            // An Unknown version makes the checker ask GetExchangeVersion first and write the
            // answer back into the request.
            var request = new OpenExchangeDatabaseRequest { ExchangeVersion = ExchangeServerVersion.Unknown };

            new ExchangeMountChecker(CancellationToken.None, _exchangeService.Object, _mailboxRestore.Object).CheckMailstore(request);

            Assert.Equal(ExchangeServerVersion.Exchange2013, request.ExchangeVersion);
            // The order is identify, verify the libraries, open, then close the database that was
            // opened.
            Assert.Equal(new[] { "GetExchangeVersion", "VerifyExchangeDlls", "OpenDatabase", "CloseDatabase" }, _mailboxRestore.Calls);
            Assert.Equal(TimeSpan.FromMinutes(5), timeout);
            Assert.Equal(database.Id, closedId);
        }

        [Fact]
        public void ADatabaseThatCannotBeOpenedFailsTheCheckAndNothingIsClosed()
        {
            // The version is already known, so it is never asked for. The exception from
            // OpenDatabase comes out unchanged, and nothing is closed.
            _mailboxRestore.On("OpenDatabase", args => { throw new InvalidOperationException("database is in dirty shutdown"); });
            var request = new OpenExchangeDatabaseRequest { ExchangeVersion = ExchangeServerVersion.Exchange2016 };

            var thrown = Assert.Throws<InvalidOperationException>(
                () => new ExchangeMountChecker(CancellationToken.None, _exchangeService.Object, _mailboxRestore.Object).CheckMailstore(request));

            Assert.Equal("database is in dirty shutdown", thrown.Message);
            Assert.DoesNotContain("CloseDatabase", _mailboxRestore.Calls);
            Assert.DoesNotContain("GetExchangeVersion", _mailboxRestore.Calls);
        }
    }
}
