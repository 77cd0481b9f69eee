/*
 * Runs a cancelable background job that takes file versions from a repository's cleaner one at a
 * time and hands each to a child index-file delete job, waiting for that child to finish before
 * taking the next. InitializeJobInternal resolves the repository from the request's id and sets
 * the summary, and RunDeferredDelete, exposed through JobActionInternal, depends on that having
 * run first. The loop ends when TryTake yields nothing, when the request's maximum duration has
 * elapsed, or on cancellation. Queue statistics are logged before the loop and again in a finally
 * block.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Replay.Common.Contracts.Exceptions;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.DeferredDelete.Contracts.Localization;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories;
using Replay.Localization.Base.Contracts;
using ParentBackgroundJob = Replay.Core.Implementation.BackgroundJobs.ParentBackgroundJob;

namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
   /// <summary>
   /// Nightly deferred delete job that itself runs in the background and runs child jobs.
   /// </summary>
   [BackgroundJobStaticInfo(BackgroundJobType.NightlyDeferredDelete, IsCancelable = true, JobKind = BackgroundJobKind.Automatic, JobProgressUnitName = "none")]
   public class NightlyDeferredDeleteJob : ParentBackgroundJob, INightlyDeferredDeleteJob
   {
      /// <summary>
      /// Assigned in InitializeJobInternal and null before it, so RunDeferredDelete must not run
      /// until initialization is done.
      /// </summary>
      private IDvmRepositoryInternal _repository;

      public NightlyDeferredDeleteJob(NightlyDeferredDeleteJobRequest request)
         : base(request)
      {
      }

      [ExternalDependency]
      public Replay.Core.Contracts.Repositories.IRepositoriesProvider RepositoriesProvider { get; set; }

      [ExternalDependency]
      public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

      /// <summary>
      /// Hides the base property with a cast; the constructor only accepts a
      /// NightlyDeferredDeleteJobRequest, so the cast matches what was passed in.
      /// </summary>
      public new NightlyDeferredDeleteJobRequest Request
      {
         get { return (NightlyDeferredDeleteJobRequest)base.Request; }
      }

      protected override Action JobActionInternal
      {
         get { return RunDeferredDelete; }
      }

      protected override void InitializeJobInternal()
      {
         // The indexer looks the repository up by the request's id and casts it to the internal
         // interface that exposes Cleaner, BufferService and the statistics.
         _repository = (IDvmRepositoryInternal) RepositoriesProvider.AllRepositories[Request.RepositoryId];
         Summary = SafeFormatter.Format(DeferredDeleteLocalization.Culture,
                                        DeferredDeleteLocalization.DeletingRPFSFilesFor,
                                        _repository.Name);
      }

      [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", Justification = "Special words for log.")]
      private void RunDeferredDelete()
      {
         CancellationToken.ThrowIfCancellationRequested();
         Logger.Debug("Starting nightly deferred delete job for repository {0}.", _repository.Name);
         DeferredDeleteStatistics statistics = _repository.GetDeferredDeleteStatistics();
         Logger.Debug("Deferred delete statistics before job:{3}FileVersionInQueue {0}{3}FileVersionSizeInQueue {1}{3}RpfsFileInQueue {2}",
                      statistics.FileVersionInQueue, statistics.FileVersionSizeInQueue, statistics.RpfsFileInQueue, Environment.NewLine);
         Phase = string.Empty;
         try
         {
            //get next file version
            IFileVersionInternal version = null;
            Stopwatch sw = Stopwatch.StartNew();
            // TryTake waits up to 30000 ms and observes the job's token; when it returns false the
            // loop ends normally.
            while (_repository.Cleaner.TryTake(out version, (int) TimeSpan.FromSeconds(30).TotalMilliseconds, CancellationToken))
            {
               _repository.BufferService.RetainZeroBuffer();
               var childJobRequest = new ChildIndexFileDeleteJobRequest
               {
                  FileVersion = version,
                  RepositoryId = _repository.Id
               };
               // Links the child back to this job so it is tracked as one of its children together
               // with AddChildJob.
               childJobRequest.ParentBackgroundJob = this;

               var indexFileDeleteJob = (IChildBackgroundJob) BackgroundJobInstanceBuilder.CreateJob(childJobRequest);
               AddChildJob(indexFileDeleteJob);
               indexFileDeleteJob.StartJob();
               // Waiting here makes children run strictly one after another, so at most one
               // index-file delete runs per job at a time.
               indexFileDeleteJob.Wait();

               // Elapsed time is checked only after a child has finished, so the job can run over
               // by up to one child's duration; with a two-hour limit and a 30-minute child
               // started at 1:50, it stops at 2:20.
               if (sw.Elapsed >= Request.MaxJobDurationTime)
               {
                  Logger.Info("Nightly deferred delete is stopping because max job duration time is reached {0}", Request.MaxJobDurationTime);
                  break;
               }
               // Cancellation is checked between children; a child that is already running is
               // waited for above.
               CancellationToken.ThrowIfCancellationRequested();
            }
         }
         catch (Exception e)
         {
            Logger.ErrorException(e, "Nightly deferred delete job failed for repository {0}.", _repository.Name);
            // Rethrown after logging so the background job framework still sees the failure.
            throw;
         }
         finally
         {
            Logger.Debug("Nightly deferred delete job finished for repository {0}.", _repository.Name);
            // Runs on success, on the duration break, on cancellation and on failure, so the
            // after-statistics are always logged.
            statistics = _repository.GetDeferredDeleteStatistics();
            Logger.Debug("Deferred delete statistics after job:{3}FileVersionInQueue {0}{3}FileVersionSizeInQueue {1}{3}RpfsFileInQueue {2}",
                         statistics.FileVersionInQueue, statistics.FileVersionSizeInQueue, statistics.RpfsFileInQueue, Environment.NewLine);
         }
      }
   }
}
