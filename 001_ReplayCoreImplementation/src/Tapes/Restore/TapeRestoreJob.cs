/*
 * Parent job for a tape restore. It creates two children, RestoreSegmentsJob as producer and
 * ImportArchiveJob as consumer, starts both and waits for both. The children find each other
 * through this parent's ChildJobs, so both must be registered here. Cancel is called on every exit
 * path, success included.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Tapes;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.Tapes.Restore
    {
    [BackgroundJobStaticInfo(BackgroundJobType.TapeRestore, IsCancelable = true,
        JobProgressUnitName = "percent")]
    public sealed class TapeRestoreJob : ParentBackgroundJob, ITapeRestoreJob
        {
        public TapeRestoreJob(TapeRestoreJobRequest request)
            : base(request)
            {
            }

        public new TapeRestoreJobRequest Request => (TapeRestoreJobRequest) base.Request;

        /// <summary>
        /// Gets or sets a backup job instance builder.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        /// <summary>
        /// Gets or sets a tape backup service.
        /// </summary>
        [ExternalDependency]
        public ITapeBackupService TapeBackupService
            {
            get;
            set;
            }

        protected override Action JobActionInternal
            {
            get
                {
                return DoTapeRestore;
                }
            }

        protected override void InitializeJobInternal()
            {
            // The summary is filled with the number of agents being restored.
            Summary = SafeFormatter.Format(TapeLocalization.Culture, TapeLocalization.RestoreJobSummary,
                Request.AgentIds.Count);
            }

        private void DoTapeRestore()
            {
            try
                {
                // The children are created when the job runs, not during initialization.
                CreateChildJobs();

                CancellationToken.ThrowIfCancellationRequested();

                // Both children start together, so import takes segments while restore is still
                // producing them.
                ChildJobs.ForEach(p => p.StartJob());

                // A faulted child makes WaitAll throw AggregateException, which the general catch
                // logs and rethrows; a cancelled token raises OperationCanceledException instead.
                Task.WaitAll(ChildJobs.Select(p => p.Task).ToArray(), CancellationToken);
                }
            catch (OperationCanceledException oce)
                {
                Logger.WarnException(oce, "Tape restore has been canceled");
                throw;
                }
            catch (Exception e)
                {
                Logger.ErrorException(e, "Tape restore failed due to exception");
                throw;
                }
            finally
                {
                Cancel();
                }
            }

        private void CreateChildJobs()
            {
            // With no core id given, it is taken from the one snapshot matching the session;
            // Single throws if there is none or several.
            if (Request.CoreId == default(Guid))
                {
                Request.CoreId = TapeBackupService.Snapshots.Single(x => x.SessionId == this.Request.BackupSessionId).BackupMetadata.Info.CoreId;
                }

            // The same CoreId goes to both children, so the restored segments are read and
            // imported for the same core.
            var retrieveJobRequest = new RestoreSegmentsJobRequest
                {
                BackupSessionId = Request.BackupSessionId,
                ParentBackgroundJob = this,
                TempPath = TapeBackupService.TempPath,
                CoreId = Request.CoreId
                };
            IRestoreSegmentsJob retrieveJob = BackgroundJobInstanceBuilder.CreateJob<RestoreSegmentsJob>(retrieveJobRequest);
            AddChildJob(retrieveJob);

            var importJobRequest = new ImportArchiveJobRequest
                {
                AgentIds = Request.AgentIds,
                ParentBackgroundJob = this,
                CoreId = Request.CoreId,
                AgentsRepositoriesForRestore = Request.AgentsRepositoriesForRestore
                };
            IImportArchiveJob importJob = BackgroundJobInstanceBuilder.CreateJob<ImportArchiveJob>(importJobRequest);
            AddChildJob(importJob);
            }
        }
    }
