/*
 * Base for a job that runs under a parent job. It keeps that parent and builds its cancellation
 * from the parent's token. It reports no component of its own and adds the parent's id to its
 * info.
 */
namespace Replay.Core.Implementation.BackgroundJobs
{
	using System.Diagnostics.CodeAnalysis;
	using System.Threading;

	using Contracts.BackgroundJobs;

	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification="This does implement disposable correctly")]
	public abstract class ChildBackgroundJob : BackgroundJob, IChildBackgroundJob
	{
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It will disposed in base class dispose")]
		protected ChildBackgroundJob(ChildBackgroundJobRequest request)
			: base(request, request.ParentBackgroundJob.CancellationToken.CreateLinkedSource())
		{
			ParentJob = request.ParentBackgroundJob;
		}

		public IParentBackgroundJob ParentJob { get; private set; }

		public override IBackgroundJobReportingComponent ReportingComponent
		{
			// Callers of a child job get null here, so they must not assume a reporting component
			// exists.
			get { return null; }
		}

		protected override bool IsAutoDisposed
		{
			get { return false; }
		}

		public virtual void StartJob(BackgroundJobRequest request)
		{
			// The request is replaced before the parameterless start, so the start sees it, with
			// its parent reset to this job's parent.
			this.UpdateJobRequest(request);
			this.StartJob();
		}

		public override BackgroundJobInfo SelectInfo()
		{
			var info = base.SelectInfo();
			info.ParentJobId = this.ParentJob.Id;
			return info;
		}

		public override void UpdateJobRequest(BackgroundJobRequest request)
		{
			// A request that is not a ChildBackgroundJobRequest throws InvalidCastException here.
			var childRequest = (ChildBackgroundJobRequest)request; 
			// Any parent on the incoming request is overwritten, so an update can never move the
			// job to another parent.
			childRequest.ParentBackgroundJob = this.ParentJob;
			base.UpdateJobRequest(childRequest);
		}

		/// <summary>
		/// Sealed, so subclasses cannot replace the base cleanup.
		/// </summary>
		protected sealed override void DestroyBackgroundJobStuff()
		{
			base.DestroyBackgroundJobStuff();
		}
	}
}
