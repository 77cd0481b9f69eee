using System;
using System.IO;
using System.Net;
using Replay.Common.Implementation.Hash;
using Replay.Core.Contracts.AutomaticUpdate;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// The first child of the auto-update job: downloads the update package from the download link into the
    /// downloader's folder and fails unless its SHA-256 hash is the manifest's (a package that fails the check is
    /// deleted, so nothing launches it).
    /// </summary>
    [BackgroundJobStaticInfo(
        jobType: BackgroundJobType.AutoUpdate,
        IsCancelable = true,
        JobProgressUnitName = "none")]
    public sealed class DownloadUpdatePackageJob : ChildBackgroundJob
    {
        public DownloadUpdatePackageJob(DownloadUpdatePackageJobRequest request)
            : base(request)
        {
        }

        protected override Action JobActionInternal { get { return DownloadPackage; } }

        protected override void InitializeJobInternal() { }

        private void DownloadPackage()
        {
            var update = (AutoUpdateJob)ParentJob;
            var packagePath = update.PackagePath;
            Directory.CreateDirectory(Path.GetDirectoryName(packagePath));
            using (var client = new WebClient())
            {
                client.DownloadFile(update.Request.DownloadLink, packagePath);
            }

            string hash;
            using (var hashCalculator = new Sha256HashCalculator())
            {
                hash = hashCalculator.ComputeHashForFile(packagePath);
            }

            if (!string.Equals(hash, update.Request.Sha256Hash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(packagePath);
                throw new AutoUpdateException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "The SHA-256 hash of the update package '{0}' is {1}, not the expected {2}.", update.Request.DownloadLink, hash, update.Request.Sha256Hash));
            }

            Logger.Info("The update package was downloaded to '{0}' and its hash checked.", packagePath);
        }
    }
}
