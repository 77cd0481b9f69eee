/*
 * Creates an IExchangeMountChecker from a cancellation token and two services. The token is
 * supplied here because CheckMailstore accepts none.
 */
using System.Threading;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.MailboxRestore;

namespace Replay.Core.Implementation.Exchange.MountabilityChecks
{
    public interface IExchangeMountCheckerFactory
    {
        IExchangeMountChecker Create(CancellationToken cancellationToken, IExchangeService exchangeService, IMailboxRestoreService mailboxRestoreService);
    }
}
