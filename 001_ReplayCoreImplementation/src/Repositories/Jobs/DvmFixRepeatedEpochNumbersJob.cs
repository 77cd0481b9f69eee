/*
 * Merges committed volume images of a DVM repository that share an epoch number, as a cancelable
 * background job. For each file it reads the committed versions that have a header. For each
 * distinct epoch it reads them again, drops those older than the latest base in the group, and
 * merges the rest into one new committed version if more than one is left. The merged version
 * takes the parent of the earliest merged version and becomes the parent of the latest one's
 * children; the merged versions are then uncommitted and the volume is flushed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.Jobs {
    [BackgroundJobStaticInfo(BackgroundJobType.FixEpochNumbers, IsCancelable = true, JobProgressUnitName = "percent")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It is correct")]
    public class DvmFixRepeatedEpochNumbersJob : ChildBackgroundJob, IFixRepeatedEpochNumbersJob {
        public DvmFixRepeatedEpochNumbersJob(FixRepeatedEpochNumbersJobRequest request) : base(request) {}

        public new FixRepeatedEpochNumbersJobRequest Request => (FixRepeatedEpochNumbersJobRequest)base.Request;

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }
       
        [ExternalDependency]
        public IFileVersionMergerFactory FileVersionMergerFactory { get; set; }

        protected override Action JobActionInternal => FixDuplicateEpochNumbers;

        private IDvmRepositoryInternal Repository => RepositoriesProvider.AllRepositories[Request.RepositoryId] as IDvmRepositoryInternal;

        public void FixDuplicateEpochNumbers() {
            Logger.Debug("Checking repository {0} for repeated epoch numbers", Repository.Name);
            var allVersionsCount = Repository.AllFiles().Sum(x => x.Versions.Count());
            var checkedVersions = 0;
            foreach (var file in Repository.AllFiles()) {

                CancellationToken.ThrowIfCancellationRequested();

                using (NDC.PushNameValuePair("task", "epoch numbers")) {
                    using (NDC.PushNameValuePair("file", file.Name)) {
                        // This first read only supplies the list of epochs and the count used for
                        // progress; each group comes from the fresh read inside the loop.
                        var versions = file.Versions.Select(FileVersionInfo.Read).Where(x => x.HasHeader && x.Committed).ToList();

                        Logger.Trace("Versions before fixing of epoch numbers:" + Environment.NewLine + "{0}", VersionsToString(versions));
                        foreach (var epoch in versions.Select(x => x.Epoch).Distinct().ToList()) {
                            // Read again for each group, so the list holds the versions merged so far and not those they replaced.
                            var currentVersions = file.Versions.Select(FileVersionInfo.Read).Where(x => x.HasHeader && x.Committed).ToList();
                            var group = currentVersions.Where(x => Equals(x.Epoch, epoch)).ToList();
                            ClearIfMoreThanOneBase(group);
                            // A group of one version, including one left after base clearing, has
                            // nothing to merge.
                            if (group.Count > 1) {
                                Merge(currentVersions, group);
                            }
                        }
                        checkedVersions += versions.Count;
                        Progress = (ulong)((checkedVersions / (double)allVersionsCount) * 100.0d); // in %
                        var newVersions = from v in file.Versions.Select(FileVersionInfo.Read)
                                          where v.HasHeader && v.Committed
                                          select v;
                        Logger.Trace("Versions after fixing of epoch numbers:" + Environment.NewLine + "{0}", VersionsToString(newVersions));
                    }
                }
            }
        }

        protected override void InitializeJobInternal() {
            Summary = SafeFormatter.Format(
                RepositoriesLocalization.Culture,
                "Checking for repeated epoch numbers"
            );
        }

        [SuppressMessage(
            "Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "fileversions",
            Justification = "class name")]
        private void Merge(IEnumerable<FileVersionInfo> allVersions, IEnumerable<FileVersionInfo> chain) {
            Logger.Debug("Following fileversions will be merged:" + Environment.NewLine + "{0}", VersionsToString(chain));

            var fvMerger = FileVersionMergerFactory.Create(chain.Select(x => x.FileVersion));
            // Result blocks until the merge ends; a failed merge throws here and leaves the chain
            // versions committed.
            var mergedFileVersion = fvMerger.StartMerge(CancellationToken).Result as IFileVersionInternal;
            mergedFileVersion.MarkCommitted();

            FixReferences(allVersions, mergedFileVersion, chain);

            chain.ForEach(x => x.FileVersion.MarkUncommitted());
            Repository.Volume.Flush();
        }

        /// <summary>
        /// The ends of the chain are found by CreatedTimestamp. Example: chain 7 (parent 6), 8
        /// (parent 7), 9 (parent 8) in time order and version 10 with parent 9, so the merged
        /// version gets parent 6 and version 10 gets the merged version as parent. SingleOrDefault
        /// throws if two versions share the parent's number; if none matches, as for a base with
        /// parent 0, no parent is set.
        /// </summary>
        private static void FixReferences(IEnumerable<FileVersionInfo> allversions, IFileVersionInternal mergedFileVersion, IEnumerable<FileVersionInfo> mergedChain) {
            var first = mergedChain.OrderBy(x => x.CreatedTimestamp).First();
            var last = mergedChain.OrderBy(x => x.CreatedTimestamp).Last();

            var parent = allversions.SingleOrDefault(x => x.Number == first.ParentNumber);
            if (parent != null) {
                mergedFileVersion.SetParent(parent.FileVersion, true);
            }

            foreach (var child in allversions.Where(x => x.ParentNumber == last.Number)) {
                child.FileVersion.SetParent(mergedFileVersion, true);
            }
        }

        /// <summary>
        /// Acts whenever the group has any base (parent number 0), not only several. Every version
        /// created before the latest base is uncommitted and removed from the group. Example: a
        /// base at 10:00, an incremental at 09:00, a base at 11:00 and an incremental at 12:00
        /// leave only the 11:00 and 12:00 versions to merge.
        /// </summary>
        private static void ClearIfMoreThanOneBase(List<FileVersionInfo> chain) {
            var bases = chain.Where(x => x.ParentNumber == 0);
            if (bases.Any()) {
                var latestBaseTime = bases.Max(x => x.CreatedTimestamp);
                chain.Where(x => x.CreatedTimestamp < latestBaseTime).ForEach(x => x.FileVersion.MarkUncommitted());
                chain.RemoveAll(x => x.CreatedTimestamp < latestBaseTime);
            }
        }

        /// <summary>
        /// Ordering by Epoch reads the header, so callers pass only versions with HasHeader set.
        /// </summary>
        private static string VersionsToString(IEnumerable<FileVersionInfo> versionInfos) {
            return string.Join(
                Environment.NewLine,
                from info in versionInfos.OrderBy(x => x.Epoch) select info.ToString()
            );
        }
    }
}
