/*
 * Runs the local side of a remote upload of Exchange DLLs as a cancelable job whose progress is
 * measured in bytes. It does no sending itself: the job action only waits until the echoed remote
 * status reports success, failure or cancellation.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Replication.Jobs
{
    [BackgroundJobStaticInfo(Core.Contracts.BackgroundJobs.BackgroundJobType.RemoteReplicationUploadExchangeDlls, IsCancelable = true, JobProgressUnitName = "bytes")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    public sealed class RemoteReplicationUploadExchangeDllsJob : ChildRemoteReplicationEchoedJob, IRemoteReplicationUploadExchangeDllsJob
    {
        public RemoteReplicationUploadExchangeDllsJob(RemoteReplicationUploadExchangeDllsJobRequest request) : base(request)
        {
            Summary = request.Summary;
        }

        protected override Action JobActionInternal
        {
            get { return DoJob; }
        }

        /// <summary>
        /// There is nothing to prepare, because the job action only waits on the echoed status.
        /// </summary>
        protected override void InitializeJobInternal()
        {
        }

        private void DoJob()
        {
            // Wait for the remote job to finish
            DoWaitingLoop();
        }
    }
}
