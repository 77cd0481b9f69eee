/*
 * Removes duplicate volume images from one DVM repository as a cancelable background job. For each
 * file it loads the committed versions that have a header into a FileVersionsInfoChain and groups
 * them by creation time. In each group it keeps one version, reparents the children of every other
 * version to it and uncommits those other versions. Progress is the share of all versions in the
 * repository checked so far, as a percent.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.Jobs {
    [BackgroundJobStaticInfo(BackgroundJobType.DeleteDuplicateVolumeImages, IsCancelable = true, JobProgressUnitName = "percent")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It is correct.")]
    public class DvmDeleteDuplicateVolumeImagesJob : ChildBackgroundJob, IDeleteDuplicateVolumeImagesJob {
        public DvmDeleteDuplicateVolumeImagesJob(DeleteDuplicateVolumeImagesJobRequest request) : base(request) {
        }

        public new DeleteDuplicateVolumeImagesJobRequest Request => (DeleteDuplicateVolumeImagesJobRequest)base.Request;

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        protected override Action JobActionInternal => DeleteDuplicates;

        /// <summary>
        /// Looked up again from the provider by the request's repository id each time it is read.
        /// </summary>
        private IDvmRepository Repository => RepositoriesProvider.AllRepositories[Request.RepositoryId] as IDvmRepository;


        public void DeleteDuplicates() {
            Logger.Debug("Checking repository {0} for duplicate volume images", Repository.Name);

            var allVersionsCount = Repository.AllFiles().Sum(x => x.Versions.Count());

            var checkedVersions = 0;

            foreach (var file in Repository.AllFiles()) {
                // Cancellation is checked once per file, before that file is changed;
                // DeleteDuplicate also gets the token.
                CancellationToken.ThrowIfCancellationRequested();

                using (NDC.PushNameValuePair("task", "delete duplicates")) {
                    using (NDC.PushNameValuePair("file", file.Name)) {
                        var manager = FileVersionsInfoChain.LoadFrom(file);

                        checkedVersions += file.Versions.Count();

                        Logger.Debug("Committed versions before duplicates deletion:" + Environment.NewLine + "{0}", manager);

                        // GroupBy builds its groups when enumeration starts, so the list changes
                        // made by DeleteDuplicate do not disturb this loop, and group members stay
                        // the versions as first read.
                        foreach (var group in manager.GroupByCreatedTime()) {
                            // Versions with the same creation time count as copies of one image.
                            // The first one without the Protected flag is kept, and the first one
                            // is kept only when all are protected, so a protected copy is
                            // uncommitted whenever an unprotected one shares its time.
                            var originalFileVersion = group.FirstOrDefault(x => !x.FileVersion.Status.HasFlag(FileVersionStatus.Protected))
                                ?? group.First();

                            foreach (var duplicate in group.Where(x => x != originalFileVersion)) {
                                manager.DeleteDuplicate(originalFileVersion, duplicate, CancellationToken);
                            }

                        }

                        // Example: with 10 versions in the repository and 4 counted so far,
                        // Progress is 4 / 10.0 * 100 = 40.
                        Progress = (ulong)((checkedVersions / (double)allVersionsCount) * 100.0d); // in %

                        Logger.Debug("Committed versions after duplicates deletion:" + Environment.NewLine + "{0}", manager);
                    }
                }
            }
        }

        protected override void InitializeJobInternal() {
            Summary = SafeFormatter.Format(
                RepositoriesLocalization.Culture,
                "Checking for duplicate volume images"
            );
        }
    }
}
