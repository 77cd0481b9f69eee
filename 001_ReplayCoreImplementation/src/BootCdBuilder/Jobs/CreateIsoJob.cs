namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
	using System;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.IO;
	using System.Threading;

	using Replay.Common.Contracts.Utilities.ProcessRunner;
	using Replay.Common.Contracts.Win32Api;
	using Replay.Core.Contracts.BackgroundJobs;
	using Replay.Core.Contracts.BootCdBuilder.Jobs;
	using Replay.Core.Contracts.Utilities;
	using Replay.Core.Implementation.BackgroundJobs;
	using Replay.Localization.Base.Contracts;

	/// <summary>
	/// Implements ICreateIsoJob
	/// </summary>
	[BackgroundJobStaticInfo(BackgroundJobType.CreateIsoForBootCdJob, IsCancelable = true)]
	public sealed class CreateIsoJob : ChildBackgroundJob, ICreateIsoJob
	{
		#region Constructors and Destructor

		/// <summary>
		/// Initializes a new instance of the CreateIsoJob class.
		/// </summary>
		/// <param name="request">Request parameters</param>
		public CreateIsoJob(CreateIsoJobRequest request)
			: base(request)
		{
			this.Summary = request.Summary;
		}

		#endregion Constructors and Destructor

		#region Public Properties

		/// <summary>
		/// Gets the boot cd creation request
		/// </summary>
		public new CreateIsoJobRequest Request
		{
			get { return (CreateIsoJobRequest)base.Request; }
		}

		/// <summary>
		/// Gets parent job which started the iso creation task
		/// </summary>
		public new IBootCdBuilderJob ParentJob
		{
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
		/// Gets or sets Process Runner Factory
		/// </summary>
		[ExternalDependency]
		public IProcessRunnerFactory ProcessRunnerFactory { get; set; }

		/// <summary>
		/// Gets job action task to be performed in <see cref="Task"/>
		/// </summary>
		protected override Action JobActionInternal
		{
			get { return this.CreateIsoTask; }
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

		private void CreateIsoTask()
		{
			// Free space is read for the drive holding the destination ISO, and the size of the
			// whole source tree stands in for the image size.
			var freeDiskSpace = this.Win32.GetDiskFreeSpaceInfo(this.Request.DestinationIso).TotalFree;
			var sourceFileSize = this.Win32.GetDirectorySize(this.Request.SourceDirectory, SearchOption.AllDirectories);
			// Equal sizes also fail: a 600 MB source with exactly 600 MB free is rejected.
			if (sourceFileSize >= freeDiskSpace)
			{
				throw new InvalidOperationException(BootCdBuilderLocalization.NotEnoughFreeSpaceOnDestinationDrive);
			}

			// Checked after the space test and before the tool is launched, so a cancel here
			// starts no process.
			this.CancellationToken.ThrowIfCancellationRequested();

			// BIOS: oscdimg -b"C:\Temp\NTOSCD10.BIN" -m -n "C:\BuildLib\Main" C:\BootDisks\BootCD.iso
			// EFI: oscdimg -m -o -u2 -udfver102 -bootdata:2#p0,e,b"C:\Temp\NTOSCD10.BIN"#pEF,e,b"C:\Temp\NTOSCD10.BIN" "C:\BuildLib\Main" C:\BootDisks\BootCD.iso
			var arguments = string.IsNullOrEmpty(this.Request.UefiBootSectorDataPath)
				? string.Format(CultureInfo.InvariantCulture, "-b\"{0}\" -m -n \"{1}\" \"{2}\"", this.Request.BootSectorDataPath, this.Request.SourceDirectory, this.Request.DestinationIso)
				: string.Format(CultureInfo.InvariantCulture, "-m -o -u2 -udfver102 -bootdata:2#p0,e,b\"{0}\"#pEF,e,b\"{1}\" \"{2}\" \"{3}\"", this.Request.BootSectorDataPath, this.Request.UefiBootSectorDataPath, this.Request.SourceDirectory, this.Request.DestinationIso);
			// An empty or null UEFI boot sector path selects the BIOS-only layout. Otherwise two
			// boot entries are written, p0 for BIOS and pEF for EFI, both with emulation disabled
			// (e).
			this.ParentJob.StatusWriter.WriteStatus(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.RunningProcessWithArguments, this.Request.OscdimgToolPath, arguments));
			var processStartInfo = new ProcessStartInfo(this.Request.OscdimgToolPath)
			{
				Arguments = arguments,
				CreateNoWindow = true
			};

			// The runner sends tool output to the parent's status writer, and the using block
			// disposes it even if Wait throws.
			using (var processRunner = this.ProcessRunnerFactory.Create(processStartInfo, this.ParentJob.StatusWriter))
			{
				processRunner.Start();
				// Passing the job's token lets Wait observe cancellation while oscdimg runs.
				processRunner.Wait(this.CancellationToken);
			}

			// Progress goes straight from 0 to 100, with no intermediate values while the tool
			// runs.
			this.Progress = 100;
		}

		#endregion Other Methods
	}
}
