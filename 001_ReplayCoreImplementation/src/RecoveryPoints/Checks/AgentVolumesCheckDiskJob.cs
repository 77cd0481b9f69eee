/*
 * Runs a disk check over every volume image in the request, in parallel, and marks each checked
 * image's state as passed or failed once the job ends. InitializeJobInternal must run first,
 * because it creates the helper and the two result maps. DoJobInternal fills those maps from
 * parallel workers, and UpdateVolumesState reads them from the Ended handler. Progress counts
 * images, one per image whether it passed or failed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    [SuppressMessage(
        "Microsoft.Design",
         "CA1063:ImplementIDisposableCorrectly",
         Justification = "It is correct")]
    [BackgroundJobStaticInfo(
        BackgroundJobType.AgentVolumesCheckDisk,
        JobProgressUnitName = "machines",
        IsCancelable = true)]
    public sealed class AgentVolumesCheckDiskJob : ChildBackgroundJob, IAgentVolumesCheckJob
    {
        private ICheckJobHelper _helper;

        /// <summary>
        /// Images whose check threw, mapped to the exception; any entry makes DoJobInternal fail
        /// the job. It is concurrent because the parallel workers write to it.
        /// </summary>
        private ConcurrentDictionary<IVolumeImage, Exception> _failedVolumeImages;

        /// <summary>
        /// The images whose check ran through without an exception, kept as the failed ones are.
        /// </summary>
        private ConcurrentDictionary<IVolumeImage, bool> _passedVolumeImages;

        public AgentVolumesCheckDiskJob(AgentVolumesCheckDiskJobRequest request)
            : base(request)
        {
        }

        public new AgentVolumesCheckDiskJobRequest Request => (AgentVolumesCheckDiskJobRequest)base.Request;

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public ICheckJobHelperFactory CheckHelperFactory { get; set; }

        [ExternalDependency]
        public IRecoveryPointsService RecoveryPointsService { get; set; }

        protected override Action JobActionInternal => DoJobInternal;

        protected override void InitializeJobInternal()
        {
            _helper = CheckHelperFactory.Create(Id);
            _failedVolumeImages = new ConcurrentDictionary<IVolumeImage, Exception>();
            _passedVolumeImages = new ConcurrentDictionary<IVolumeImage, bool>();
            // Counts distinct recovery points for the summary; for example, three images from two
            // recovery points give 2 here, while TotalWork below becomes 3.
            var recoveryPointsCount = Request.VolumeImages.Select(x => x.RecoveryPointId).Distinct().Count();

            Summary = SafeFormatter.Format(
                RecoveryPointsLocalization.Culture,
                RecoveryPointsLocalization.CheckingVolumeImagesByChkdsk,
                recoveryPointsCount,
                _helper.GetVolumeNamesForSummary(Request.VolumeImages, "Check disk"));
            TotalWork = (ulong)Request.VolumeImages.Count;

            // Runs on every end, including failure and cancellation. Only the images that were
            // checked are marked; an image never reached keeps its state.
            Ended += (_, __) => UpdateVolumesState();
        }

        /// <summary>
        /// Releases the helper and clears the field, so a second call leaves it alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_helper != null)
            {
                _helper.Dispose();
                _helper = null;
            }

            base.Dispose(disposing);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "just show in log")]
        private void DoJobInternal()
        {
            var settings = RecoveryPointsService.GetRecoveryPointsCheckSettings();

            // The parallel width comes from the check settings. With the job's token, cancellation
            // stops the loop from starting further images, and ForEach then throws, so the failure
            // summary below is skipped.
            var options = new ParallelOptions
            {
                CancellationToken = CancellationToken,
                MaxDegreeOfParallelism = (int)settings.MaxParallelStreamsForCheckDiskCheck
            };

            Parallel.ForEach(Request.VolumeImages, options, vi =>
            {
                // Every exception is caught here, including a cancellation thrown by CheckDisk, so
                // one bad image does not stop the others; it is recorded and logged instead.
                try
                {
                    _helper.CheckDisk(vi, settings, CancellationToken);
                    _passedVolumeImages[vi] = true;
                }
                catch (Exception ex)
                {
                    _failedVolumeImages[vi] = ex;
                    Logger.ErrorException(ex, "Failed to check disk volume image with id {0} during checking", vi.Id);
                }

                Progress++;
            });

            // All failures are reported together after the loop: the message lists each failed
            // image's display name, and the inner AggregateException holds their exceptions.
            if (_failedVolumeImages.Count > 0)
            {
                throw new RecoveryPointCheckException(
                    SafeFormatter.Format(
                        RecoveryPointsLocalization.Culture,
                        RecoveryPointsLocalization.FailedToCheckDiskOneOrMoreVolumeImages,
                        string.Join(", ", _failedVolumeImages.Keys.Select(x => x.VolumeDisplayName))),
                    new AggregateException(_failedVolumeImages.Values));
            }

            // Reached only when no image failed.
            Progress = TotalWork;
        }

        private void UpdateVolumesState()
        {
            IProtectedAgent agent;
            // Single throws unless the request carries exactly one agent id; states are set only
            // while that agent is found among the protected agents.
            if (AgentsProvider.ProtectedAgents.TryGetValue(Request.AgentIds.Single(), out agent))
            {
                // Images that were neither passed nor failed, such as those skipped by
                // cancellation, are left alone; the failed map is checked first, so it decides the
                // state.
                Parallel.ForEach(Request.VolumeImages.Where(x => _passedVolumeImages.ContainsKey(x) || _failedVolumeImages.ContainsKey(x)), volume =>
                    _helper.SetVolumeState(volume, _failedVolumeImages.ContainsKey(volume)
                        ? RecoveryPointComponentStates.VolumeCheckDiskFailed
                        : RecoveryPointComponentStates.VolumeCheckDiskPassed));
            }
        }
    }
}
