/*
 * Declares a child background job tied to one MailstoreId. It adds DetermineAmountOfWorkToDo as a
 * synchronous step beyond IChildBackgroundJob.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts;
using System;

namespace Replay.Core.Implementation.Exchange
{
    public interface IExchangeDatabaseCheckJob : IChildBackgroundJob
    {
        Guid MailstoreId { get; }
        void DetermineAmountOfWorkToDo();
    }
}
