using System.Globalization;

namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
	using System;

	using Replay.Common.Contracts.Utilities.ProcessRunner;
	using Replay.Common.Implementation.Utilities.IOWrappers;
	using Replay.Core.Contracts.BackgroundJobs;
	using Replay.Core.Contracts.BootCdBuilder.Jobs;
	using Replay.Core.Contracts.Utilities;
	using Replay.Core.Implementation.BackgroundJobs;
	using Replay.Localization.Base.Contracts;

	/// <summary>
	/// Implements IPackObnoriaImageJob: captures the modified, unpacked image back into an OBNORIA file (the inverse of
	/// <see cref="ExpandObnoriaImageJob"/>).
	/// </summary>
	[BackgroundJobStaticInfo(BackgroundJobType.PackObnoriaImage, IsCancelable = true)]
	public sealed class PackObnoriaImageJob : ChildBackgroundJob, IPackObnoriaImageJob
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PackObnoriaImageJob"/> class.
		/// </summary>
		/// <param name="request">Request parameters</param>
		public PackObnoriaImageJob(PackObnoriaImageJobRequest request)
			: base(request)
		{
			this.Summary = request.Summary;
		}

		/// <summary>
		/// Gets pack obnoria image request
		/// </summary>
		public new PackObnoriaImageJobRequest Request
		{
			get { return (PackObnoriaImageJobRequest)base.Request; }
		}

		/// <summary>
		/// Gets parent job which started the obnoria pack task
		/// </summary>
		public new IBootCdBuilderJob ParentJob
		{
			get { return (IBootCdBuilderJob)base.ParentJob; }
		}

		/// <summary>
		/// Gets or sets IO facade.
		/// </summary>
		[ExternalDependency]
		public IIOFacade IOFacade { get; set; }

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
			get { return this.PackObnoriaImageTask; }
		}

		/// <summary>
		/// Initializes the internal parts of the job implementation.
		/// </summary>
		protected override void InitializeJobInternal()
		{
		}

		private void PackObnoriaImageTask()
		{
			this.CancellationToken.ThrowIfCancellationRequested();

			if (!this.IOFacade.File.Exists(this.Request.ImagexToolPath))
			{
				throw new InvalidOperationException(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.CouldNotFindFile, this.Request.ImagexToolPath));
			}

			var destinationDirectory = this.IOFacade.Path.GetDirectoryName(this.Request.DestinationObnoria);
			if (!this.IOFacade.Directory.Exists(destinationDirectory))
			{
				this.IOFacade.Directory.CreateDirectory(destinationDirectory);
			}

			// Captures the source directory as a new bootable (Windows PE) image named ImageName.
			var arguments = string.Format(CultureInfo.InvariantCulture, "/capture \"{0}\" \"{1}\" \"{2}\" /boot", this.Request.SourceDirectory, this.Request.DestinationObnoria, this.Request.ImageName);
			ExpandObnoriaImageJob.RunImagex(this.ParentJob, this.ProcessRunnerFactory, this.Request.ImagexToolPath, arguments, this.CancellationToken);

			this.Progress = 100;
		}
	}
}
