/*
 * Builds a new ExchangeMountChecker on each call and hands it the caller's cancellation token and
 * services, so checks never share a checker or the database it holds open.
 */
using System.Threading;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.MailboxRestore;

namespace Replay.Core.Implementation.Exchange.MountabilityChecks
{
    public class ExchangeMountCheckerFactory : IExchangeMountCheckerFactory
    {
        public IExchangeMountChecker Create(CancellationToken cancellationToken, IExchangeService exchangeService,
            IMailboxRestoreService mailboxRestoreService)
        {
            return new ExchangeMountChecker(cancellationToken, exchangeService,mailboxRestoreService);
        }
    }
}
