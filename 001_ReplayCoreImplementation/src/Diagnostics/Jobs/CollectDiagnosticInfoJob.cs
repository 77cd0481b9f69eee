/*
 * Runs as a parent background job that gathers diagnostic information by creating child jobs from
 * the request's flags and running them one after another. When the repository-structure flag is
 * set, one child is built through the injected job builder to write a file named after the core's
 * display name into the requested destination folder. Each child is started and waited on before
 * the next begins. The phase label is switched per child so the UI shows which step is running.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Diagnostics.Jobs
{
    /// <summary>
    /// Collect local diagnostic info
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.CollectDiagnosticInformation, IsCancelable = true, JobProgressUnitName = "percent")]
    public class CollectDiagnosticInfoJob : ParentBackgroundJob
    {
        /// <summary>
        /// Appended after a dot to the core display name, so a core named Core01 dumps to
        /// Core01.rsd.
        /// </summary>
        const string RepositoryStructureDumpFileExtension = "rsd";
        
        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="request"></param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "It's required by the CLR hosting API")]
        public CollectDiagnosticInfoJob(CollectDiagnosticInfoJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// The constructor only accepts a CollectDiagnosticInfoJobRequest, so this cast holds.
        /// </summary>
        public new CollectDiagnosticInfoJobRequest Request
        {
            get { return (CollectDiagnosticInfoJobRequest)base.Request; }
        }

        /// <summary>
        /// Must be set before the job runs, because CreateChildJobs dereferences it.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        /// <summary>
        /// Read when the dump file name is built; it must be set by then.
        /// </summary>
        [ExternalDependency]
        public ICoreSettingsService CoreSettingsService { get; set; }

        protected override Action JobActionInternal
        {
            get { return CollectDiagnosticInfo; }
        }

        string CoreDisplayName
        {
            // Reads the settings on each access rather than caching them.
            get { return CoreSettingsService.ReadConfiguration().DisplayName; }
        }

        protected override void InitializeJobInternal()
        {
            // Initial labels; Phase is replaced later by SwitchPhase when a matching child starts.
            Summary = DiagnosticsLocalization.CollectingDiagnosticInformation;
            Phase = DiagnosticsLocalization.PreparingDiagnosticInformation;
        }

        /// <summary>
        /// Create inner cildren jobs and wait for it completion
        /// </summary>
        /// <exception cref="AggregateException">Thrown when errors occurred while executing child jobs</exception>
        protected void  CollectDiagnosticInfo()
        {
            Logger.Debug("Collect diagnostic info...");

            // Children are created here before the loop, so every child exists before the first
            // one starts.
            CreateChildJobs();

            foreach (var childJob in ChildJobs)
            {
                SwitchPhase(childJob);
                childJob.StartJob();
                // Waiting before the next iteration makes the children run strictly one at a time,
                // in the order they were added.
                childJob.Wait();
            }
        }

        /// <summary>
        /// Switch UI phase of long operation
        /// </summary>
        /// <param name="job">Background job, started by CollectDiagnosticInfo</param>
        void SwitchPhase(IBackgroundJob job)
        {
            // Other job types leave the current phase text unchanged.
            if (job is DumpRepositoryStructureJob)
            {
                Phase = DiagnosticsLocalization.DumpingRepositoryStructure;
            }
        }

        /// <summary>
        /// Create child jobs
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "backgroundJobsStarter is responsible for disposal of jobs")]
        void CreateChildJobs()
        {
            // Only this flag is acted on; any other bits in InfoType add no child job.
            if (Request.InfoType.HasFlag(DiagnosticInfoTypes.RepositoriesStructure))
            {
                var DumpRequest = new DumpRepositoryStructureJobRequest
                {
                    ParentBackgroundJob = this,
                    DumpFileName = Path.Combine(Request.DestinationFolder, string.Format(CultureInfo.InvariantCulture, 
                        "{0}.{1}", CoreDisplayName, RepositoryStructureDumpFileExtension))
                };

                // The cast throws InvalidCastException if the builder returns any other job type
                // for this request.
                var dumpRepositoryStructureJob = (DumpRepositoryStructureJob)BackgroundJobInstanceBuilder.CreateJob(DumpRequest);
                // Registers the job so the ChildJobs loop in CollectDiagnosticInfo starts it.
                AddChildJob(dumpRepositoryStructureJob);
            }
        }
    }
}
