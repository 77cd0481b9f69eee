/*
 * Background job that uploads a local file or folder to a cloud location and reports progress in
 * bytes. InitializeJobInternal inspects the local source with DiskHelper to choose between folder
 * and file upload and to set TotalWork. DoJobInternal then calls CloudService with that choice.
 * CloudService must be assigned before the job action runs.
 */
namespace Replay.Core.Implementation.Cloud.Jobs
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Replay.Common.Implementation.Cloud;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.Cloud;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Core.Implementation.Backup;
    using Replay.Localization.Base.Contracts;

    [BackgroundJobStaticInfo(BackgroundJobType.UploadToCloudJob, IsCancelable = true, JobProgressUnitName = "bytes")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "is correct")]
    public sealed class UploadToCloudJob : BackgroundJob, IUploadToCloudJob
    {
        #region Private Fields

        /// <summary>
        /// Local disk helper, unlike the cloud-side helper in the download job; it is typed by
        /// interface but only ever assigned a DiskHelper.
        /// </summary>
        private IDiskHelper _layoutHelper;

        private bool _isDirectoryUpload;

        #endregion

        #region Constructor

        public UploadToCloudJob(UploadToCloudJobRequest request)
            : base(request)
        {
        }
        #endregion

        #region Public Properties

        public new UploadToCloudJobRequest Request => (UploadToCloudJobRequest)base.Request;

        [ExternalDependency]
        public ICloudService CloudService { get; set; }

        #endregion

        #region Override Methods

        protected override Action JobActionInternal => DoJobInternal;

        protected override void InitializeJobInternal()
        {
            _layoutHelper = new DiskHelper();

            // The folder check looks at the local source path, not at the cloud location.
            _isDirectoryUpload = _layoutHelper.IsDirectory(Request.SourcePath);

            Summary = SafeFormatter.Format(
                CoreCloudLocalization.Culture,
                CoreCloudLocalization.UploadingToCloud,
                Request.SourcePath,
                Request.Location.CloudType.ToLocalizedString());

            // Total work is the size on local disk, which the uploaded byte counts are measured
            // against.
            TotalWork = (ulong)(_isDirectoryUpload ? _layoutHelper.GetDirectorySize(Request.SourcePath) : _layoutHelper.GetFileSize(Request.SourcePath));
        }

        #endregion

        #region Private Methods

        private void DoJobInternal()
        {
            if (_isDirectoryUpload)
            {
                CloudService.UploadFolder(Request.SourcePath, Request.Location, Request.FileLoadOption, CancellationToken, ProgressCallback);
            }
            else
            {
                CloudService.UploadFile(Request.SourcePath, Request.Location, Request.FileLoadOption, CancellationToken, ProgressCallback);
            }
        }

        /// <summary>
        /// Adds each reported increment to Progress, as the download job does.
        /// </summary>
        private void ProgressCallback(ulong done)
        {
            Progress += done;
        }

        #endregion
    }
}
