using System;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    public interface IChecksumCheckQueueEntry
    {
        /// <summary>
        /// The check has ended: completed, cancelled or failed.
        /// </summary>
        event EventHandler Completed;

        Guid Id { get; }

        Guid AgentId { get; }

        string RecoveryPointId { get; }

        IChecksumCheckJob ChecksumCheckJob { get; }

        ChecksumCheckQueueEntryStatus Status { get; set; }

        Exception LastError { get; }

        void Cancel();

        void StartChecksumCheck();

        /// <summary>
        /// Replaces the request of an entry whose check has not started.
        /// </summary>
        void UpdateRequest(ChecksumCheckJobRequest newRequest);
    }
}
