/*
 * Background job that downloads a cloud file or folder to a local path and reports progress in
 * bytes. InitializeJobInternal uses a provider from CloudProviderFactory to decide whether the
 * location's path is a folder and to set the total work. DoJobInternal then sends the download
 * through CloudService as a folder or a file download. Both dependency properties must be assigned
 * before initialization, and DoJobInternal relies on the flag set there.
 */
namespace Replay.Core.Implementation.Cloud.Jobs
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Replay.Common.Implementation.Cloud;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Cloud;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Core.Implementation.Backup;
    using Replay.Localization.Base.Contracts;

    [BackgroundJobStaticInfo(BackgroundJobType.DownloadFromCloudJob, IsCancelable = true, JobProgressUnitName = "bytes")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "is correct")]
    public sealed class DownloadFromCloudJob : BackgroundJob, IDownloadFromCloudJob
    {
        #region Private Fields

        /// <summary>
        /// Built during initialization from the location's container and path; used only to test
        /// for a folder and to read sizes.
        /// </summary>
        private CloudDiskLayoutHelper _layoutHelper;

        /// <summary>
        /// Set once during initialization; selects DownloadFolder or DownloadFile.
        /// </summary>
        private bool _isDirectoryDownload;

        #endregion

        #region Constructor

        public DownloadFromCloudJob(DownloadFromCloudJobRequest request)
            : base(request)
        {
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// The constructor accepts only this request type, so the cast matches what was passed to
        /// the base.
        /// </summary>
        public new DownloadFromCloudJobRequest Request => (DownloadFromCloudJobRequest)base.Request;

        [ExternalDependency]
        public ICloudService CloudService { get; set; }

        [ExternalDependency]
        public ICloudProviderFactory CloudProviderFactory { get; set; }

        #endregion

        #region Override Methods

        protected override Action JobActionInternal => DoJobInternal;

        protected override void InitializeJobInternal()
        {
            var cloudProvider = CloudProviderFactory.Create(Request.Location.AccountId, Request.Location.ContainerName);

            _layoutHelper = new CloudDiskLayoutHelper(Request.Location.ContainerName, Request.Location.Path, cloudProvider);

            _isDirectoryDownload = _layoutHelper.IsDirectoryExists(Request.Location.Path);

            Summary = SafeFormatter.Format(
                CoreCloudLocalization.Culture,
                CoreCloudLocalization.DownloadingFromCloud,
                Request.Location.Path,
                Request.Location.CloudType.ToLocalizedString(),
                Request.TargetPath);

            // TotalWork is the folder's total size or the file's size, the same quantity the
            // progress callback adds up.
            TotalWork = (ulong)(_isDirectoryDownload ? _layoutHelper.GetDirectorySize(Request.Location.Path) : _layoutHelper.GetFileSize(Request.Location.Path));
        }

        #endregion

        #region Private Methods

        private void DoJobInternal()
        {
            if (_isDirectoryDownload)
            {
                CloudService.DownloadFolder(Request.TargetPath, Request.Location, Request.FileLoadOption, CancellationToken, ProgressCallback);
            }
            else
            {
                CloudService.DownloadFile(Request.TargetPath, Request.Location, Request.FileLoadOption, CancellationToken, ProgressCallback);
            }
        }

        /// <summary>
        /// Each reported value is added to Progress, so providers must report the bytes since the
        /// previous call, not a running total.
        /// </summary>
        private void ProgressCallback(ulong done)
        {
            Progress += done;
        }

        #endregion
    }
}
