/*
 * Reports the progress of a mailbox search that runs inside the mailbox restore service; the job
 * does no searching itself and identifies the search by the database ID and its own job ID.
 * Initialization looks up the open database and sets the summary, the job action polls the search
 * status every two seconds until it is done, and when the job ends canceled the Ended handler asks
 * the service to stop the search. Failed runs are never retried.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.MailboxRestore;
using Replay.Core.Contracts.MailboxRestore.Search;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;


namespace Replay.Core.Implementation.MailboxRestore
{
	[BackgroundJobStaticInfo(BackgroundJobType.MrSearch, IsCancelable = true, JobProgressUnitName = "percent")]
	public sealed class MrSearchJob : BackgroundJob
	{
	    #region --- CONSTANTS ---

	    private const int PeriodBetweenSearchStatusUpdatesInMs = 2 * 1000;

	    #endregion

	    #region --- FIELDS ---

	    private MrDatabase _database;

	    #endregion

	    #region --- CONSTRUCTOR ---

	    public MrSearchJob(MrSearchJobRequest request)
            : base(request)
	    {
            Ended += JobEnded;
	    }

	    #endregion

	    #region --- PROPERTIES ---

	    public MrSearchJobRequest Request
	    {
	        get { return (MrSearchJobRequest)base.Request; }
	    }

	    [ExternalDependency]
	    public IMailboxRestoreService MailboxRestoreService { get; set; }

	    protected override Action JobActionInternal
	    {
	        get { return DoJobInternal; }
	    }

	    #endregion

	    public override bool ShouldStartNextTry()
	    {
	        return false;
	    }

	    protected override void InitializeJobInternal()
	    {
            // First throws if no open database has the requested ID.
            _database = MailboxRestoreService.GetOpenDatabases().First(db => db.Id == Request.DatabaseId);
            Summary = SafeFormatter.Format(MailboxRestoreLocalization.Culture, MailboxRestoreLocalization.SearchingForMessagesIn,
	                                           Request.SearchParameters.SearchQuery, _database.DisplayName);
	    }

        private void DoJobInternal()
	    {
	        TotalWork = 100;

	        var status = MailboxRestoreService.GetSearchStatus(_database.Id, Id);
            while (!status.IsDone)
            {
                // Progress is a percentage of processed items: 30 of 120 gives 25, and Math.Max
                // makes a total of 0 divide by 1 instead of 0.
                Progress = (ulong)((double)status.ProcessedItemsCount / Math.Max(status.TotalItemsCount, 1) * 100);
                // The wait returns early when cancellation is signalled, and the next line then
                // throws to end the job.
                CancellationToken.WaitHandle.WaitOne(PeriodBetweenSearchStatusUpdatesInMs);
                CancellationToken.ThrowIfCancellationRequested();
                status = MailboxRestoreService.GetSearchStatus(_database.Id, Id);
            }

	        // Set explicitly because progress is only updated inside the loop, from a status
	        // polled before the search finished.
	        Progress = 100;
	    }

	    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
	                     Justification = "We can get various types of exceptions in this method; if it fails we cannot handle the error in any different way.")]
	    private void JobEnded(object sender, BackgroundJobEventArgs eventArgs)
	    {
	        if (eventArgs.Info.Status == Replay.Reporting.Contracts.JobStatus.Canceled)
	        {
	            // Failures here are only logged, so the Ended handler never throws.
	            try
	            {
	                MailboxRestoreService.StopSearch(_database.Id, Id);
	            }
	            catch (Exception ex)
	            {
	                Logger.ErrorException(ex, "Could not stop internal search task when the job was canceled.");
	            }
	        }
	    }
	}
}
