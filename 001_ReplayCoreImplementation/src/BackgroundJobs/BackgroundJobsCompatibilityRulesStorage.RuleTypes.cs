/*
 * Provides the building blocks for compatibility rules between a pending job and a running job. A
 * Rule names the pending job type it applies to. Given a pending job, the Rule yields an inspector
 * that is applied to a running job and returns either null or a JobsCompatibilityInfo describing
 * the conflict. The static helpers curry a two-argument check into this shape, filter by running
 * job type, or pick whichever of the two jobs has a given type. One concrete check reports a
 * conflict when both jobs handle the same shared virtual disk for a common virtual machine.
 */
using System;
using System.Linq;
using Replay.Common.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.Diagnostics;
using Replay.Core.Implementation.Exchange;
using Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs;
using Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs;
using Replay.Core.Implementation.HyperV;
using Replay.ServiceHost.Implementation.Services;
using Replay.Localization.Base.Contracts;
using Replay.Core.Implementation.BackgroundJobs.Resources;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Logging;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public partial class BackgroundJobsCompatibilityRulesStorage : BaseService, IBackgroundJobsCompatibilityRulesStorage
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// In every inspector built here, null means no conflict was found.
        /// </summary>
        private abstract class Rule
        {
            public abstract Type ForType { get; }
            public abstract Func<IBackgroundJob, JobsCompatibilityInfo> CreateInspectorFor( IBackgroundJob pendingJob );
        }

        private class RuleFor<TPendingJob> : Rule
            where TPendingJob : IBackgroundJob
        {
            /// <summary>
            /// Curried: it is first applied to the pending job, and the resulting function is then
            /// applied to a running job.
            /// </summary>
            private readonly Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>> _where;


            public RuleFor( Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>> @where )
            {
                _where = @where;
            }

            public override Type ForType
            {
                get { return typeof(TPendingJob); }
            }

            public override Func<IBackgroundJob, JobsCompatibilityInfo> CreateInspectorFor( IBackgroundJob pendingJob )
            {
                return _where( pendingJob );
            }
        }

        /// <summary>
        /// The inspector built here always returns null, so no running job ever conflicts with this
        /// pending job type.
        /// </summary>
        private class ZeroRule<TPendingJob> : RuleFor<TPendingJob>
            where TPendingJob : IBackgroundJob
        {
            public ZeroRule()
                : base( _ => __ => null )
            {
            }
        }

        /// <summary>
        /// Only AddHyperVServerAgentAutoDeployJob and RemoveSharedVirtualDisksJob supply disks; any
        /// other job leaves an empty collection and yields null. Two disks conflict when they share
        /// a VirtualDiskId and at least one virtual machine id. For example, pending disk A with
        /// VMs {1,2} against running disk A with VMs {2,3} conflicts through VM 2. The same disk A
        /// with VMs {1} against {3} does not conflict.
        /// </summary>
        private JobsCompatibilityInfo WhereJobsWorkWithSameSharedVirtualDisks( IBackgroundJob pendingJob, IBackgroundJob runningJob )
        {
            var AddHyperVServerAgentAutoDeployJob = pendingJob as Core.Implementation.HyperV.AddHyperVServerAgentAutoDeployJob;
            var RemoveSharedVirtualDisksJob = pendingJob as Core.Implementation.HyperV.RemoveSharedVirtualDisksJob;

            var disksFromPendingJob = new HyperVSharedVhdxCollection();

            if ( AddHyperVServerAgentAutoDeployJob != null )
                disksFromPendingJob = AddHyperVServerAgentAutoDeployJob.Request.AddSharedVirtualDisks;
            else if ( RemoveSharedVirtualDisksJob != null )
                disksFromPendingJob = RemoveSharedVirtualDisksJob.Request.SharedVirtualDisks;

            // Returning early skips inspecting the running job when the pending job touches no
            // shared disks.
            if ( !disksFromPendingJob.Any() )
            {
                return null;
            }

            var disksFromRunningJob = new HyperVSharedVhdxCollection();

            var RunningAddHyperVServerAgentAutoDeployJob = runningJob as Core.Implementation.HyperV.AddHyperVServerAgentAutoDeployJob;
            var RunningRemoveSharedVirtualDisksJob = runningJob as Core.Implementation.HyperV.RemoveSharedVirtualDisksJob;

            if ( RunningAddHyperVServerAgentAutoDeployJob != null )
                disksFromRunningJob = RunningAddHyperVServerAgentAutoDeployJob.Request.AddSharedVirtualDisks;
            else if ( RunningRemoveSharedVirtualDisksJob != null )
                disksFromRunningJob = RunningRemoveSharedVirtualDisksJob.Request.SharedVirtualDisks;

            if ( !disksFromRunningJob.Any() )
            {
                return null;
            }

            // True as soon as any pending disk matches any running disk.
            var isJobsHaveEqualSharedVirtualDisks = disksFromPendingJob.Any( diskFromPendingJob =>
                                                                 disksFromRunningJob.Any( diskFromRunningJob =>
                                                                     diskFromRunningJob.VirtualDiskId == diskFromPendingJob.VirtualDiskId &&
                                                                     diskFromRunningJob.VirtualMachineIds.Intersect(
                                                                         diskFromPendingJob.VirtualMachineIds ).Any() ) );

            if ( isJobsHaveEqualSharedVirtualDisks )
            {
#pragma warning disable CA1303
                var compatibilityInfo = new JobsCompatibilityInfo
                {
                    JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhereJobsWorkWithSameSharedVirtualDisk,
                    CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorksWithSameSharedVirtualDiskConcurrently
                                                                                   .Format( BackgroundJobsLocalization.Culture )
                };
#pragma warning restore CA1303

                return compatibilityInfo;
            }

            return null;
        }

        /// <summary>
        /// Wraps the curried check in a rule tied to TPendingJob.
        /// </summary>
        private static Rule CreateRuleFor<TPendingJob>( Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>> where )
            where TPendingJob : IBackgroundJob
        {
            return new RuleFor<TPendingJob>( where );
        }

        private static Func<IBackgroundJob, Func<IBackgroundJob, JobsCompatibilityInfo>>
            ItIsIncompatibleWith<TRunningJob>( Func<IBackgroundJob, IBackgroundJob, JobsCompatibilityInfo> where )
        {
            // Running jobs not of type TRunningJob, including null, get null without calling the
            // check.
            return pendingJob => runningJob => runningJob is TRunningJob
                                                   ? where( pendingJob, runningJob )
                                                   : null;
        }

        private static TBackgroundJob Find<TBackgroundJob>( IBackgroundJob pendingJob, IBackgroundJob runningJob )
            where TBackgroundJob : class
        {
            // The as casts bind tighter than the null-coalescing operator. If both jobs match, the
            // pending job is returned; if neither matches, the result is null.
            return ( pendingJob as TBackgroundJob ) ?? runningJob as TBackgroundJob;
        }
    }
}
