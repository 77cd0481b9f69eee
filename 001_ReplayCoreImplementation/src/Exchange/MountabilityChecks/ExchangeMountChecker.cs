/*
 * Tests whether an Exchange database can be mounted by opening it through the mailbox restore
 * service and then closing it again. CheckMailstore first fills in the Exchange version when the
 * request carries Unknown or None, and verifies the matching DLLs. It then checks for cancellation
 * and opens the database with a timeout taken from configuration. The opened database is kept in a
 * field so the finally block can close it. Any exception from detection, verification,
 * cancellation or opening reaches the caller, which is how a failed check surfaces.
 */
using System;
using System.Threading;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.MailboxRestore;
using Replay.Logging;

namespace Replay.Core.Implementation.Exchange.MountabilityChecks
{
    public class ExchangeMountChecker : IExchangeMountChecker
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IExchangeService _exchangeService;
        private readonly IMailboxRestoreService _mailboxRestoreService;
        private CancellationToken _cancellationToken;
        private MrDatabase _database;

        public ExchangeMountChecker(CancellationToken cancellationToken, IExchangeService exchangeService, IMailboxRestoreService mailboxRestoreService)
        {
            _cancellationToken = cancellationToken;
            _exchangeService = exchangeService;
            _mailboxRestoreService = mailboxRestoreService;
        }

        public Action<ulong> Progress { get; set; }

        /// <summary>
        /// Reads the configuration on every access, so a setting of 30 becomes a 30-minute open
        /// timeout for that call.
        /// </summary>
        private uint ExchangeCheckHostTimeoutMinutes
        {
            get { return _exchangeService.ReadConfiguration().MountabilityCheckingProcessTimeoutMinutes; }
        }

        public void CheckMailstore(OpenExchangeDatabaseRequest openDatabaseRequest)
        {
            try
            {
                _logger.Info("Mountability started.");
                if (openDatabaseRequest.ExchangeVersion == ExchangeServerVersion.Unknown || openDatabaseRequest.ExchangeVersion == ExchangeServerVersion.None)
                {
                    openDatabaseRequest.ExchangeVersion = _mailboxRestoreService.GetExchangeVersion(openDatabaseRequest);
                    _mailboxRestoreService.VerifyExchangeDlls(openDatabaseRequest.ExchangeVersion);
                }

                _cancellationToken.ThrowIfCancellationRequested();

                _database = _mailboxRestoreService.OpenDatabase(openDatabaseRequest, _cancellationToken, TimeSpan.FromMinutes(ExchangeCheckHostTimeoutMinutes));
            }
            finally
            {
                // Only an open that returned a database leaves something to close. The finish line
                // is logged whether the check passed or threw.
                if (_database != null)
                {
                    _mailboxRestoreService.CloseDatabase(_database.Id);
                }

                _logger.Info("Mountability finished.");
            }
        }
    }
}
