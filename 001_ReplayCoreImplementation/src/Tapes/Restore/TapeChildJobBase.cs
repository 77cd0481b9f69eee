using System;
using System.Threading;
using Replay.Common.Contracts.NetVaultClient;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Tapes;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Contracts.Utilities;

namespace Replay.Core.Implementation.Tapes.Restore
{
    /// <summary>
    /// A child job of a tape archive or restore that runs jobs on the tape backup server and
    /// follows them until they end.
    /// </summary>
    public abstract class TapeChildJobBase : ChildBackgroundJob
    {
        /// <summary>
        /// How often the tape backup server is asked about a running job.
        /// </summary>
        protected static readonly TimeSpan JobPollInterval = TimeSpan.FromSeconds(5);

        protected TapeChildJobBase(ChildBackgroundJobRequest request)
            : base(request)
        {
        }

        [ExternalDependency]
        public INetVaultService NetVaultService { get; set; }

        [ExternalDependency]
        public ITapeBackupService TapeBackupService { get; set; }

        /// <summary>
        /// The bytes the current job on the tape backup server has moved so far.
        /// </summary>
        protected virtual ulong Transferred { get; set; }

        /// <summary>
        /// Waits until the tape backup server's job ends, updating Transferred while it runs. A
        /// failed job fails this job; cancelling this job stops the wait.
        /// </summary>
        protected void WaitNetVaultJob(Guid jobId)
        {
            while (true)
            {
                var status = NetVaultService.GetJobStatus(jobId);
                Transferred = status.TransferredBytes;

                if (status.IsFinished)
                {
                    if (!status.IsSucceeded)
                    {
                        throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            TapeLocalization.TapeJobFailed, jobId, status.ErrorMessage));
                    }

                    return;
                }

                if (CancellationToken.WaitHandle.WaitOne(JobPollInterval))
                {
                    CancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
    }
}
