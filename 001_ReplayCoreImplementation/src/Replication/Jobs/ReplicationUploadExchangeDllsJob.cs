/*
 * Uploads each file in the request's DLL set to a remote slave core in parallel and reports their
 * combined byte counts as the job's progress. InitializeJobInternal must run first: it looks up
 * the slave core by id and casts its replication client to an upload target, throwing if either is
 * missing. DoJobInternal then creates one uploader per file and blocks on each upload, while every
 * upload callback updates its own ProgressItem and calls OnProgress to recompute the totals. The
 * progress items live in a concurrent list that is disposed with the job.
 */
using System;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using System.Threading.Tasks;
using Replay.Core.Implementation.Exchange;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// Uploads Exchange dlls synchronously.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.UploadExchangeDlls, IsCancelable = true, JobProgressUnitName = "bytes")]
    public class ReplicationUploadExchangeDllsJob : ChildReplicationJob, IReplicationUploadExchangeDllsJob
    {
        /// <summary>
        /// Holds one entry per file, added when that file's upload begins; OnProgress reads the
        /// whole list under a read lock.
        /// </summary>
        private readonly ConcurrentList<ProgressItem> _progressItems = new ConcurrentList<ProgressItem>();

        private IFileUploadTarget _uploadClient;

        public ReplicationUploadExchangeDllsJob(ReplicationUploadExchangeDllsJobRequest request) : base(request)
        {
        }

        public new ReplicationUploadExchangeDllsJobRequest Request
        {
            get { return (ReplicationUploadExchangeDllsJobRequest) base.Request; }
        }

        [ExternalDependency]
        public IFileUploaderFactory FileUploaderFactory { get; set; }

        protected override Action JobActionInternal
        {
            get { return DoJobInternal; }
        }

        protected override void InitializeJobInternal()
        {
            IRemoteSlaveCore slaveCore = RemoteCoresProvider.AllSlaveCores[Request.SlaveCoreId];
            if (slaveCore == null)
            {
                throw new InvalidOperationException(SafeFormatter.Format(ExchangeLocalization.Culture,
                    ExchangeLocalization.RemoteSlaveCoreWithIdHasNotBeenFound,
                    Request.SlaveCoreId));
            }

            Summary = ExchangeLocalization.UploadingMSExchangeLibraries;

            ICoreReplicationClient coreReplicationClient = slaveCore.GetCoreReplicationClient();
            // The cast gives null when the client does not implement IFileUploadTarget, which the
            // check below turns into an error.
            _uploadClient = coreReplicationClient as IFileUploadTarget;
            if (_uploadClient == null)
            {
                throw new InvalidOperationException(ExchangeLocalization.UploadClientIsNull);
            }
        }

        protected override void Dispose(bool disposing)
        {
            _progressItems.Dispose();
            base.Dispose(disposing);
        }

        private class ProgressItem
        {
            /// <summary>
            /// Gets or sets progress.
            /// </summary>
            public ulong Progress { get; set; }

            /// <summary>
            /// Gets or sets total work.
            /// </summary>
            public ulong TotalWork { get; set; }
        }

        private void DoJobInternal()
        {
            FileNameDictionary exchangeDllsToUpload = Request.DllsToUpload;
            // Passing the job's cancellation token stops Parallel.ForEach from starting more files
            // once cancellation is requested, and the same token is handed to every upload.
            var parallelOptions = new ParallelOptions {CancellationToken = CancellationToken};
            Parallel.ForEach(
                exchangeDllsToUpload, parallelOptions, fileItem =>
                {
                    var request = new FileReceiveRequest {FileName = fileItem.Key};
                    var progressItem = new ProgressItem();
                    _progressItems.Add(progressItem);
                    IFileUploader uploader = FileUploaderFactory.Create(_uploadClient);
                    Task task = uploader.StartUploadFile(
                        request, fileItem.Value, CancellationToken, (progress, total) =>
                        {
                            progressItem.Progress = progress;
                            progressItem.TotalWork = total;
                            OnProgress();
                        });
                    // Blocking here keeps each worker busy until its file is done, so the job
                    // action returns only after every upload ends; a failed upload is rethrown
                    // from Wait.
                    task.Wait();
                });
        }

        private void OnProgress()
        {
            using (_progressItems.LockForRead())
            {
                // Totals are set only once every file has an entry, so TotalWork never covers just
                // the files started so far; with three files whose totals are 100, 200 and 300
                // bytes, nothing is reported until the third entry exists, then TotalWork becomes
                // 600.
                if (_progressItems.Count == Request.DllsToUpload.Count)
                {
                    TotalWork = (ulong) _progressItems.Sum(x => (long) x.TotalWork);
                    Progress = (ulong) _progressItems.Sum(x => (long) x.Progress);
                }
            }
        }
    }
}
