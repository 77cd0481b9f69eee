/*
 * Writes the structure of the provider's DvmRepositories to an indented UTF-8 XML file at the path
 * in the request, with RpfsContractBuilder producing the content. Progress runs on a 0–100 scale.
 * The builder's Progress events are copied into the job's Progress under a lock, and the job sets
 * 100 itself once writing finishes. When there are no repositories at all it logs this and returns
 * without creating a file.
 */
using System;
using System.Linq;
using System.Xml;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Diagnostics.Jobs
{
    /// <summary>
    /// Dump repository structure job
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.DumpRepositoryStructure, IsCancelable = true, JobProgressUnitName = "percent")]
    public class DumpRepositoryStructureJob : ChildBackgroundJob
    {
        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        RpfsContractBuilder _rpfsContractBuilder;
        /// <summary>
        /// Serializes Progress writes coming from the builder's events.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="request"></param>
        public DumpRepositoryStructureJob(DumpRepositoryStructureJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// The constructor only accepts a DumpRepositoryStructureJobRequest, so this cast holds.
        /// </summary>
        public new DumpRepositoryStructureJobRequest Request
        {
            get { return (DumpRepositoryStructureJobRequest)base.Request; }
        }

        protected override Action JobActionInternal
        {
            get { return DumpRepositories; }
        }

        /// <summary>
        /// args.Progress is written directly into Progress, so it is read as a percent against the
        /// TotalWork of 100.
        /// </summary>
        public void OnProgressUpdate(object sender, OnJobProgressEventArgs args)
        {
            lock (_lock)
            {
                Progress = args.Progress;
            }
        }

        protected override void InitializeJobInternal()
        {
            Summary = DiagnosticsLocalization.DumpRepositoryStructure;

            // With TotalWork at 100, every Progress value is a percentage.
            const ulong percent = 100UL;
            TotalWork = percent;
        }

        /// <summary>
        /// Dump repositories structure
        /// </summary>
        void DumpRepositories()
        {
            Logger.Debug("Dumping repository structure");

            if (!RepositoriesProvider.AllRepositories.Any())
            {
                Logger.Debug("There are no repositories to dump");
                return;
            }

            // The job's CancellationToken goes to the builder so cancelling the job can stop the
            // build.
            _rpfsContractBuilder = new RpfsContractBuilder(RepositoriesProvider.DvmRepositories.Values, CancellationToken);
            // Subscribed before Build so every progress report made during the dump reaches the
            // job.
            _rpfsContractBuilder.Progress += OnProgressUpdate;

            var settings = new XmlWriterSettings
            {
                Encoding = System.Text.Encoding.UTF8,
                Indent = true,
                IndentChars = "   ",
            };

            // Creating the writer from a path creates or overwrites the file; the using block
            // closes it even if Build throws.
            using (XmlWriter writer = XmlWriter.Create(Request.DumpFileName, settings))
            {
                _rpfsContractBuilder.Build(writer);
            }

            const ulong percent = 100UL;
            // Set to the full 100 after a successful build, whatever value the builder last
            // reported.
            Progress = percent;
        }
    }
}
