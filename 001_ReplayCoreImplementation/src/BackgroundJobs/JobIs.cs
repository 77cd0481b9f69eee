/*
 * Composable test on background jobs. Each instance wraps a function from job to bool, and static
 * members build base tests from status, type, creation time, agents or ids. Or, And and AndNot
 * combine tests, and Is runs the result on one job. Combining changes the instance it is called on
 * and returns that same instance.
 */
namespace Replay.Core.Implementation.BackgroundJobs
{
	using System;
	using System.Linq;

	using Contracts.BackgroundJobs;

	using Replay.Reporting.Contracts;

	using System.Diagnostics.CodeAnalysis;

	public class JobIs : IJobPredicate
	{
		private Func<IBackgroundJob,bool> _source;

		public JobIs(Func<IBackgroundJob, bool> source)
		{
			_source = source;
		}

		/// <summary>
		/// Each access builds a new instance, so combining one caller's result never alters
		/// another's.
		/// </summary>
		public static JobIs Active { 
			get { return new JobIs(job => !job.IsDone); }
		}

		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pausable", Justification = "It's ok")]
		public static JobIs Pausable
		{
			get { return new JobIs(job => job is IPausableBackgroundJob); }
		}

		public static JobIs Running {
			get { return new JobIs(job => job.Status == JobStatus.Running); }
		}

		/// <summary>
		/// Inclusive: a job created exactly at time matches.
		/// </summary>
		public static JobIs CreatedBefore(DateTime time)
		{
			return new JobIs(job => job.CreationTime <= time);
		}

		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "job type  on our project has a value in itself")]
		public static JobIs OfType<TJob>() where TJob : IBackgroundJob
		{
			return new JobIs(job => job is TJob);
		}

		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "job type  on our project has a value in itself")]
		public static JobIs AnyOfTypes<TJob1, TJob2>() where TJob1 : IBackgroundJob where TJob2 : IBackgroundJob
		{
			return OfType<TJob1>().Or(OfType<TJob2>());
		}

		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "job type  on our project has a value in itself")]
		public static JobIs AnyOfTypes<TJob1, TJob2, TJob3>() where TJob1 : IBackgroundJob where TJob2 : IBackgroundJob where TJob3 : IBackgroundJob
		{
			return AnyOfTypes<TJob1, TJob2>().Or(OfType<TJob3>());
		}

		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "job type  on our project has a value in itself")]
		public static JobIs AnyOfTypes<TJob1, TJob2, TJob3, TJob4>() where TJob1 : IBackgroundJob where TJob2 : IBackgroundJob where TJob3 : IBackgroundJob where TJob4 : IBackgroundJob
		{
			return AnyOfTypes<TJob1, TJob2, TJob3>().Or(OfType<TJob4>());
		}

		public static JobIs ForAgent(Guid agentId)
		{
			return new JobIs(job => job.Request.AgentIds.Contains(agentId));
		}

		public static JobIs ForAnyOfAgents(System.Collections.Generic.IEnumerable<Guid> agentIds)
		{
			// Needs at least one shared value, so an empty agentIds matches no job.
			return new JobIs(job => job.Request.AgentIds.Intersect(agentIds).Any());
		}

		public static JobIs HavingIdFromCollection(System.Collections.Generic.IEnumerable<System.Guid> jobIds)
		{
			// jobIds is kept and enumerated on every Is call, so later changes to that collection
			// change the results.
			return new JobIs(job => jobIds.Contains(job.Id));
		}

		public JobIs Or(JobIs predicate)
		{
			// Takes the argument's function as it is now; later changes to the argument do not
			// reach this one.
			return Or(predicate._source);
		}

		public JobIs And(JobIs predicate)
		{
			return And(predicate._source);
		}

		public JobIs AndNot(JobIs predicate)
		{
			// Not keeps the argument itself, so, unlike Or and And, later changes to predicate do
			// show up here.
			return And(Not(predicate));
		}

		public bool Is(IBackgroundJob job)
		{
			return this._source(job);
		}

		private static JobIs Not(JobIs predicate)
		{
			return new JobIs(job => !predicate._source(job));
		}

		private JobIs Or(Func<IBackgroundJob,bool> predicate)
		{
			var prevSource = this._source;
			// Short-circuits: the added function runs only when the earlier one returns false.
			this._source = job => prevSource(job) || predicate(job);

			return this;
		}

		private JobIs And(Func<IBackgroundJob,bool> predicate)
		{
			var prevSource = this._source;
			// The added function runs only when the earlier one returns true.
			this._source = job => prevSource(job) && predicate(job);

			return this;
		}
	}
}
