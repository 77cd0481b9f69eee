/*
 * Declares a settable Action<ulong> Progress property alongside a synchronous CheckMailstore that
 * takes an OpenExchangeDatabaseRequest.
 */
using System;
using Replay.Core.Contracts.MailboxRestore;

namespace Replay.Core.Implementation.Exchange.MountabilityChecks
{
    public interface IExchangeMountChecker
    {
        Action<ulong> Progress { get; set; }
        void CheckMailstore(OpenExchangeDatabaseRequest openDatabaseRequest);
    }
}
