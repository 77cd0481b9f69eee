namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
	using System;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Threading;

	using Replay.Common.Contracts.Utilities.ProcessRunner;
	using Replay.Core.Contracts.BackgroundJobs;
	using Replay.Core.Contracts.BootCdBuilder.Jobs;
	using Replay.Core.Contracts.Utilities;
	using Replay.Core.Implementation.BackgroundJobs;
	using Replay.Localization.Base.Contracts;

	/// <summary>
	/// Implements IExportRegistryKeysJob
	/// </summary>
	[BackgroundJobStaticInfo(BackgroundJobType.ExportRegistryKeys, IsCancelable = true)]
	[SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instance created through reflection.")]
	public sealed class ExportRegistryKeysJob : ChildBackgroundJob, IExportRegistryKeysJob
	{
		#region Constructors and Destructor

		/// <summary>
		/// Initializes a new instance of the ExportRegistryKeysJob class.
		/// </summary>
		/// <param name="request">Request parameters</param>
		public ExportRegistryKeysJob(ExportRegistryKeysJobRequest request)
			: base(request)
		{
			this.Summary = request.Summary;
		}

		#endregion Constructors and Destructor

		#region Public Properties

		/// <summary>
		/// Gets the boot cd creation request
		/// </summary>
		public new ExportRegistryKeysJobRequest Request
		{
			get { return (ExportRegistryKeysJobRequest)base.Request; }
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
		/// Gets or sets Process Runner Factory
		/// </summary>
		[ExternalDependency]
		public IProcessRunnerFactory ProcessRunnerFactory { get; set; }

		/// <summary>
		/// Gets job action task to be performed in <see cref="Task"/>
		/// </summary>
		protected override Action JobActionInternal
		{
			get { return this.ExportRegistryKeysTask; }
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

		private void ExportRegistryKeysTask()
		{
			// Stops before the hive is loaded if the job was already canceled.
			this.CancellationToken.ThrowIfCancellationRequested();

			this.ParentJob.StatusWriter.WriteStatus(BootCdBuilderLocalization.MappingPERegistry);

			// Step 1 of 3: reg load mounts the hive file RegistryDataFile under MapRegistryPath so
			// the import has a target.
			var arguments = string.Format(CultureInfo.InvariantCulture, "load \"{0}\" \"{1}\"", this.Request.MapRegistryPath, this.Request.RegistryDataFile);

			this.RunRegToolWithArguments(arguments);
			try
			{
				// Progress moves in thirds, one step per reg call: 33, 66, then 100.
				this.Progress = 33;
				// Cancellation is checked between the steps, not inside them.
				this.CancellationToken.ThrowIfCancellationRequested();

				this.ParentJob.StatusWriter.WriteStatus(BootCdBuilderLocalization.StatusPerformingExport);
				// Step 2: reg import applies the .reg file. Its keys change the image's registry only
				// where they point into the path mounted in step 1.
				arguments = string.Format(CultureInfo.InvariantCulture, "import \"{0}\"", this.Request.RegistryFileToExport);
				this.RunRegToolWithArguments(arguments);
				this.Progress = 66;
				this.CancellationToken.ThrowIfCancellationRequested();
			}
			finally
			{
				this.ParentJob.StatusWriter.WriteStatus(BootCdBuilderLocalization.StatusUnmappingPERegistry);
				// Step 3: reg unload releases the mounted hive so its changes are written back to the
				// hive file.
				arguments = string.Format(CultureInfo.InvariantCulture, "unload \"{0}\"", this.Request.MapRegistryPath);
				this.RunRegToolWithArguments(arguments, System.Threading.CancellationToken.None);
			}

			this.Progress = 100;
		}

		/// <summary>
		/// Runs the reg tool once with the given arguments. It logs the command line first, then
		/// blocks in Wait with the job's token.
		/// </summary>
		private void RunRegToolWithArguments(string arguments)
		{
			this.RunRegToolWithArguments(arguments, this.CancellationToken);
		}

		/// <summary>
		/// Runs the reg tool once with the given arguments, waiting with the given token.
		/// </summary>
		private void RunRegToolWithArguments(string arguments, CancellationToken cancellationToken)
		{
			this.ParentJob.StatusWriter.WriteStatus(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.RunningProcessWithArguments, this.Request.RegToolPath, arguments));

			var processStartInfo = new ProcessStartInfo(this.Request.RegToolPath)
			{
				Arguments = arguments,
				CreateNoWindow = true
			};

			using (var processRunner = this.ProcessRunnerFactory.Create(processStartInfo, this.ParentJob.StatusWriter))
			{
				processRunner.Start();
				processRunner.Wait(cancellationToken);
			}
		}
		#endregion Other Methods
	}
}
