using System.Globalization;

namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
	using System;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Threading;

	using Replay.Common.Contracts.Utilities.ProcessRunner;
	using Replay.Common.Contracts.Win32Api;
	using Replay.Common.Implementation.Utilities.IOWrappers;
	using Replay.Core.Contracts.BackgroundJobs;
	using Replay.Core.Contracts.BootCdBuilder.Jobs;
	using Replay.Core.Contracts.Utilities;
	using Replay.Core.Implementation.BackgroundJobs;
	using Replay.Localization.Base.Contracts;

	/// <summary>
	/// Implements IExpandObnoriaImageJob
	/// </summary>
	[BackgroundJobStaticInfo(BackgroundJobType.ExpandObnoriaImage, IsCancelable = true)]
	public sealed class ExpandObnoriaImageJob : ChildBackgroundJob, IExpandObnoriaImageJob
	{
		#region Constants

		/// <summary>
		/// Minimum free space, in bytes, required on the destination drive for the apply operation (350 MB).
		/// </summary>
		public const ulong MinimumRequiredSpaceForApplyObnoria = 350 * 1024 * 1024;

		#endregion Constants

		#region Constructors and Destructor

		/// <summary>
		/// Initializes a new instance of the <see cref="ExpandObnoriaImageJob"/> class.
		/// </summary>
		/// <param name="request">Request parameters</param>
		public ExpandObnoriaImageJob(ExpandObnoriaImageJobRequest request)
			: base(request)
		{
			this.Summary = request.Summary;
		}

		#endregion Constructors and Destructor

		#region Public Properties

		/// <summary>
		/// Gets expand obnoria image request
		/// </summary>
		public new ExpandObnoriaImageJobRequest Request
		{
			get { return (ExpandObnoriaImageJobRequest)base.Request; }
		}

		/// <summary>
		/// Gets parent job which started the obnoria expand task
		/// </summary>
		public new IBootCdBuilderJob ParentJob
		{
			get { return (IBootCdBuilderJob)base.ParentJob; }
		}

		#endregion Public Properties

		#region Other Properties

		/// <summary>
		/// Gets or sets IO facade.
		/// </summary>
		[ExternalDependency]
		public IIOFacade IOFacade { get; set; }

		/// <summary>
		/// Gets or sets Win32 Api Wrapper
		/// </summary>
		[ExternalDependency]
		public IWin32 Win32 { get; set; }

		/// <summary>
		/// Gets or sets Process Runner Factory
		/// </summary>
		[ExternalDependency]
		public IProcessRunnerFactory ProcessRunnerFactory { get; set; }

		/// <summary>
		/// Gets job action task to be performed in <see cref="Task"/>
		/// </summary>
		protected override Action JobActionInternal
		{
			get { return this.ExpandObnoriaImageTask; }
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

		private void ExpandObnoriaImageTask()
		{
			// Stops before the destination directory is created or the tool is started if the job
			// was already canceled.
			this.CancellationToken.ThrowIfCancellationRequested();

			// Verification comes first so that missing files or too little space fail before
			// imagex is launched.
			this.VerifyExpandObnoriaImageJobRequest();
			// Applies image index 1 of the OBNORIA file into the destination directory.
			var arguments = string.Format(CultureInfo.InvariantCulture, "/apply \"{0}\" 1 \"{1}\"", this.Request.ObnoriaFilePath, this.Request.DestinationDirectory);
			RunImagex(this.ParentJob, this.ProcessRunnerFactory, this.Request.ImagexToolPath, arguments, this.CancellationToken);

			// Progress goes straight from 0 to 100, with no intermediate values while the tool
			// runs.
			this.Progress = 100;
		}

		/// <summary>
		/// Runs imagex with the given arguments through the process runner, its output going to the parent's status (the
		/// pack job runs it the same way).
		/// </summary>
		internal static void RunImagex(IBootCdBuilderJob parentJob, IProcessRunnerFactory processRunnerFactory, string imagexToolPath, string arguments, CancellationToken cancellationToken)
		{
			var processStartInfo = new ProcessStartInfo(imagexToolPath)
			{
				Arguments = arguments,
				CreateNoWindow = true
			};
			// The full command line is written to status before launch, so it appears even if the
			// tool fails to start.
			parentJob.StatusWriter.WriteStatus(string.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.RunningProcessWithArguments, imagexToolPath, arguments));

			using (var processRunner = processRunnerFactory.Create(processStartInfo, parentJob.StatusWriter))
			{
				processRunner.Start();
				// Passing the job's token lets Wait observe cancellation while imagex runs.
				processRunner.Wait(cancellationToken);
			}
		}

		private void VerifyExpandObnoriaImageJobRequest()
		{
			// The destination is created first so the free-space query below has an existing
			// directory to inspect. It stays created even if a later check throws.
			if (!this.IOFacade.Directory.Exists(this.Request.DestinationDirectory))
			{
				this.IOFacade.Directory.CreateDirectory(this.Request.DestinationDirectory);
			}

			if (!this.IOFacade.File.Exists(this.Request.ObnoriaFilePath))
			{
				throw new InvalidOperationException(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.CouldNotFindFile, this.Request.ObnoriaFilePath));
			}

			if (!this.IOFacade.File.Exists(this.Request.ImagexToolPath))
			{
				throw new InvalidOperationException(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.CouldNotFindFile, this.Request.ImagexToolPath));
			}

			// UserAvailable is the space the calling user may use, which can be less than the
			// drive's total free space when quotas apply.
			var freeDiskSpace = this.Win32.GetDiskFreeSpaceInfo(this.Request.DestinationDirectory).UserAvailable;

			// Free space at or below 350 * 1024 * 1024 = 367,001,600 bytes fails; one byte more
			// passes.
			if (freeDiskSpace <= MinimumRequiredSpaceForApplyObnoria)
			{
				throw new InvalidOperationException(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.NotEnoughFreeSpaceToExpandObnoriaImage));
			}
		}

		#endregion Other Methods
	}
}
