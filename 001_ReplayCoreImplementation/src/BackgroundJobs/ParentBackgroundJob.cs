/*
 * Runs a background job that owns a list of child jobs and derives its own progress from theirs.
 * AddChildJob records each child under a lock, registers it with the organizer, then subscribes to
 * its Changed and Ended events. Readers take snapshot copies of the list so they can iterate
 * outside the lock. Cancel and Dispose pass on to the children before the base behaviour runs.
 * When the parent's task ends, the continuation settles every child before the base continuation
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Reporting.Contracts;


namespace Replay.Core.Implementation.BackgroundJobs
{
    public abstract class ParentBackgroundJob : BackgroundJob, IParentBackgroundJob
    {
        #region Fields
        private readonly object _jobDetailsUpdateGate = new object();

        private readonly IList<IChildBackgroundJob> _childJobs = new List<IChildBackgroundJob>();
        #endregion

        [SuppressMessage( "Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "ok" )]
        protected ParentBackgroundJob( BackgroundJobRequest request )
            : base( request, null )
        {
        }

        #region Public properties

        [ExternalDependency]
        public IBackgroundJobsOrganizer BackgroundJobsOrganizer { get; set; }

        public IEnumerable<IChildBackgroundJob> ChildJobs
        {
            get
            {
                // Returns a copy taken under the lock, so callers can enumerate while other
                // threads add children.
                lock ( _childJobs )
                    return _childJobs.ToList();
            }
        }

        #endregion

        #region Public class methods

        public override BackgroundJobInfo SelectInfo()
        {
            var info = base.SelectInfo();
            var childJobs = ChildJobs;
            info.ChildJobsInfo = new BackgroundJobInfoCollection( childJobs.Select( i => i.SelectInfo() ).ToList() );

            return info;
        }

        public override void Cancel()
        {
            // Children go first, and only those that are cancelable or have not yet started.
            CancelChildJobsManually();
            base.Cancel();
        }

        #endregion


        #region Protected class methods

        protected virtual void CancelChildJobsManually()
        {
            var childJobs = ChildJobs;
            foreach ( var childJob in childJobs.Where( i => i.IsCancelable || !i.HasStarted ) )
                childJob.Cancel();
        }

        protected void AddChildJob( IChildBackgroundJob childBackgroundJob )
        {
            lock ( _childJobs )
                _childJobs.Add( childBackgroundJob );
            // BackgroundJobsOrganizer must be assigned before the first child is added.
            BackgroundJobsOrganizer.AddChildJob( childBackgroundJob );
            OnChildJobAdded( childBackgroundJob );
        }

        protected override void Dispose( bool disposing )
        {
            if ( disposing )
            {
                var childJobs = ChildJobs;
                foreach ( var childJob in childJobs )
                    ( childJob as IDisposable )?.Dispose();
            }

            base.Dispose( disposing );
        }

        protected override void JobTaskContinuation( Task antecedent )
        {
            var childJobs = ChildJobs;
            childJobs.ForEach( job =>
            {
                if ( job.Task != null )
                {
                    // Children are cancelled only when the parent task faulted or was cancelled; a
                    // parent that succeeded lets them run on.
                    if ( ( antecedent.IsFaulted || antecedent.IsCanceled ) && ( job.IsCancelable || !job.HasStarted ) )
                        job.Cancel();

                    // Blocks until each unfinished child completes, so the base continuation sees
                    // settled children.
                    if ( !job.IsDone )
                        job.Task.WaitForCompletionStatus();
                }
                else if ( job.IsCancelable )
                    job.Cancel();
            } );

            base.JobTaskContinuation( antecedent );
        }

        protected virtual void OnChildJobAdded( IChildBackgroundJob childJob )
        {
            childJob.Changed += OnChildJobChanged;
            childJob.Ended += ( _, __ ) => PauseRateCalculator();
        }

        protected virtual void OnChildJobChanged( object sender, BackgroundJobEventArgs args )
        {
            // Serialises concurrent change events so TotalWork and Progress are always written as
            // one consistent pair.
            lock ( _jobDetailsUpdateGate )
            {
                var childs = ChildJobs.ToArray();

                if ( WorkUnit == JobProgressUnit.Percent )
                {
                    TotalWork = 100;

                    var childsWithWork = childs.Where( job => ( job.WorkUnit != JobProgressUnit.None ) ).ToArray();

                    // Averages capped child percentages: children at 40 and 150 give (40 + 100) /
                    // 2 = 70. With no children reporting work, progress is 100.
                    Progress = (uint) ( childsWithWork.Length == 0 ? 100 : childsWithWork.Sum( i => (int) Math.Min( 100, i.PercentProgress ) ) / childsWithWork.Length );
                    return;
                }

                if ( WorkUnit == JobProgressUnit.Agents )
                {
                    // Counts finished children: three children with two Finished gives Progress 2
                    // of TotalWork 3.
                    TotalWork = (ulong) childs.Count();
                    Progress = (ulong) childs.Count( job => job.Status == JobStatus.Finished );
                    return;
                }

                // In any other unit, raw child totals and progress are summed as long, then cast
                // back to ulong.
                TotalWork = (ulong) childs.Sum( job => (long) job.TotalWork );
                Progress = (ulong) childs.Sum( job => (long) job.Progress );
            }
        }

        protected sealed override void DestroyBackgroundJobStuff()
        {
            // Only empties the list; the children are not disposed here.
            lock ( _childJobs ) _childJobs.Clear();
            base.DestroyBackgroundJobStuff();
        }

        #endregion
    }
}
