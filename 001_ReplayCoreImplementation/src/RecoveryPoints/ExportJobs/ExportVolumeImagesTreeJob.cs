/*
 * A cancelable background job that writes, as text, the chain of volume images for each requested
 * agent to Request.FilePath. It first collects the root images of all agents, which are the images
 * without a previous image, and sets TotalWork to their count. It then prints each root's tree of
 * NextImages recursively. Progress is reported only once, after the whole file has been written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ExportJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

// ReSharper disable CheckNamespace
namespace Replay.Core.Implementation.RecoveryPoints.ExportJobs
{
    // ReSharper restore CheckNamespace

    [BackgroundJobStaticInfo(Contracts.BackgroundJobs.BackgroundJobType.ExportVolumeImagesTree,
        IsCancelable = true,
        JobProgressUnitName = "machines")]
    public sealed class ExportVolumeImagesTreeJob : BackgroundJob
    {
        /// <summary>
        /// Filled during the job run with the root images of every requested agent. Ordering
        /// happens only when writing.
        /// </summary>
        private readonly List<VolumeImage> _rootVolumeImages;

        public ExportVolumeImagesTreeJob(ExportVolumeImagesTreeJobRequest request)
            : base(request)
        {
            _rootVolumeImages = new List<VolumeImage>();
        }

        // ReSharper disable MemberHidesStaticFromOuterClass
        public new ExportVolumeImagesTreeJobRequest Request
        {
            get { return (ExportVolumeImagesTreeJobRequest)base.Request; }
        }
        // ReSharper restore MemberHidesStaticFromOuterClass

        [ExternalDependency]
        // ReSharper disable once InconsistentNaming
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        protected override Action JobActionInternal
        {
            get { return DoJobInternal; }
        }

        protected override void InitializeJobInternal()
        {
            Summary = RecoveryPointsLocalization.Culture.Format(RecoveryPointsLocalization.ExportingVolumeImagesTreeToFile, Request.FilePath);
        }

        private void DoJobInternal()
        {
            foreach (Guid agentId in Request.AgentIds)
            {
                // Only images with no PreviousImage start a tree; their descendants are reached
                // through NextImages while printing. OfType drops any IVolumeImage that is not the
                // concrete VolumeImage.
                _rootVolumeImages.AddRange(
                    RecoveryPointsProvider.QueryRecoveryPoints(agentId)
                        .Values.SelectMany(x => x.VolumeImages)
                        .Where(x => x.PreviousImage == null)
                        .OfType<VolumeImage>());
            }

            int treesCount = _rootVolumeImages.Count;
            TotalWork = (ulong)treesCount;

            using (StreamWriter writer = new StreamWriter(Request.FilePath))
            {
                // Trees are grouped by agent, with the newest root first within each agent.
                // Cancellation is checked before each tree, so a cancel leaves a partly written
                // file.
                foreach (VolumeImage volume in _rootVolumeImages.OrderBy(x => x.AgentId).ThenByDescending(x => x.UtcCreatedTimestamp))
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    writer.WriteLine();
                    writer.WriteLine(volume.DisplayName);
                    PrettyPrint(writer, volume, string.Empty);
                }
            }

            Progress = TotalWork;
        }

        /// <summary>
        /// Writes one line per image: prefix, a marker, then the Id. Leaves get "\-" and images
        /// with children get " +". Each level deepens the prefix by two spaces. For example, a root
        /// R with one leaf child C prints " +R" and then "  \-C".
        /// </summary>
        private static void PrettyPrint(StreamWriter writer, VolumeImage volume, string prefix)
        {
            bool isLeaf = (volume.NextImages == null) || !volume.NextImages.Any();

            writer.Write(prefix);

            if (isLeaf)
            {
                writer.Write(@"\-");
                prefix += "  ";
            }
            else
            {
                writer.Write(@" +");
                prefix += "  ";
            }

            writer.WriteLine(volume.Id);

            if (!isLeaf)
            {
                foreach (VolumeImage child in volume.NextImages)
                {
                    PrettyPrint(writer, (VolumeImage)child, prefix);
                }
            }
        }
    }
}
