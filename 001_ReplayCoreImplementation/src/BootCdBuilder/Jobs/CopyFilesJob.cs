namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Threading;

	using Replay.Common.Contracts.Win32Api;
	using Replay.Common.Implementation.Utilities;
	using Replay.Common.Implementation.Utilities.IOWrappers;
	using Replay.Core.Contracts.BackgroundJobs;
	using Replay.Core.Contracts.BootCdBuilder.Jobs;
	using Replay.Core.Contracts.Utilities;
	using Replay.Core.Implementation.BackgroundJobs;
	using Replay.Localization.Base.Contracts;

	/// <summary>
	/// Implements ICopyFilesJob
	/// </summary>
	[BackgroundJobStaticInfo(BackgroundJobType.CopyFilesForBootCdBuild, IsCancelable = true)]
	public sealed class CopyFilesJob : ChildBackgroundJob, ICopyFilesJob
	{
		#region Constructors and Destructor

		/// <summary>
		/// Initializes a new instance of the <see cref="CopyFilesJob"/> class.
		/// </summary>
		/// <param name="request">Request parameters</param>
		public CopyFilesJob(CopyFilesJobRequest request)
			: base(request)
		{
			// Summary is taken from the request so the job shows the caller's description from
			// construction on.
			this.Summary = request.Summary;
		}

		#endregion Constructors and Destructor

		#region Public Properties

		/// <summary>
		/// Gets copy files request
		/// </summary>
		public new CopyFilesJobRequest Request
		{
			// The cast assumes the job was built from a CopyFilesJobRequest; any other request
			// type throws InvalidCastException here.
			get { return (CopyFilesJobRequest)base.Request; }
		}

		/// <summary>
		/// Gets parent job which started the copy task
		/// </summary>
		public new IBootCdBuilderJob ParentJob
		{
			// The parent must implement IBootCdBuilderJob, because all status messages from this
			// job go to its StatusWriter.
			get { return (IBootCdBuilderJob)base.ParentJob; }
		}

		#endregion Public Properties

		#region Other Properties

		/// <summary>
		/// Gets or sets Win32 Api Wrapper
		/// </summary>
		[ExternalDependency]
		public IWin32 Win32 { get; set; }

		/// <summary>
		/// Gets or sets IO facade.
		/// </summary>
		[ExternalDependency]
		public IIOFacade IOFacade { get; set; }

		/// <summary>
		/// Gets job action task to be performed in <see cref="Task"/>
		/// </summary>
		protected override Action JobActionInternal
		{
			get { return this.CopyFilesTask; }
		}

		#endregion Other Properties

		#region Other Methods

		/// <summary>
		/// Initializes the internal parts of the job implementation.
		/// </summary>
		protected override void InitializeJobInternal()
		{
		}

		/// <summary>
		/// Disposes the internal state of the job.
		/// </summary>
		/// <param name="disposing">if set to <c>true</c> dispose managed resources</param>
		[SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "waitHandler", Justification = "Declared in boilerplate code.")]
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		private void CopyFilesTask()
		{
			// Stops before any counting or copying if the job was canceled while still queued.
			this.CancellationToken.ThrowIfCancellationRequested();

			var directoryHelper = new DirectoryHelper(this.Win32);
			// The total is counted before copying starts so each copy event can report a share of
			// a fixed figure.
			var totalFilesToCopy = GetTotalFilesCount(Path.GetDirectoryName(this.Request.SourcePath));
			ulong totalFilesCopied = 0;
			directoryHelper.OnCopyFile += (s, args) =>
			{
				var statusMessage = SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.JobStatusCopyingFileToDestination, args.SourceFile, args.DestinationFile);
				this.ParentJob.StatusWriter.WriteStatus(statusMessage);
				// Multiplying before dividing keeps integer precision: with 40 files, the 10th
				// copy gives 10 * 100 / 40 = 25.
				this.Progress = Convert.ToUInt64(++totalFilesCopied * 100 / totalFilesToCopy);
			};
			directoryHelper.OnCopyFileError += (s, args) =>
			{
				var copyFailedMessage = SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.FailedToCopyFile, args.SourceFile, args.DestinationFile);
				// Any single copy failure is fatal: the handler throws rather than recording the
				// file and going on.
				throw new InvalidOperationException(copyFailedMessage);
			};
			directoryHelper.CopyDirectory(this.Request.SourcePath, this.Request.DestinationPath, this.CancellationToken, this.ParentJob.StatusWriter);
			// Set explicitly so the job ends at 100 even when the counted total and the copied
			// files differ.
			this.Progress = 100;
		}

		/// <summary>
		/// Counts recursively, adding the files directly in path to those in every subdirectory: 3
		/// top-level files plus a subfolder holding 5 gives 8.
		/// </summary>
		private ulong GetTotalFilesCount(string path)
		{
			var sum = (ulong)this.IOFacade.Directory.GetFiles(path).Length;
			return this.IOFacade.Directory.GetDirectories(path).Aggregate(sum, (current, subPath) => current + GetTotalFilesCount(subPath));
		}

		#endregion Other Methods
	}
}
