namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.IO;
	using System.Threading;

	using Replay.Common.Contracts.Win32Api;
	using Replay.Common.Implementation.Utilities;
	using Replay.Common.Implementation.Utilities.IOWrappers;
	using Replay.Common.WhiteLabeling.Contracts;
	using Replay.Core.Contracts.BackgroundJobs;
	using Replay.Core.Contracts.BootCdBuilder.Jobs;
	using Replay.Core.Contracts.Utilities;
	using Replay.Core.Implementation.BackgroundJobs;
	using Replay.Localization.Base.Contracts;

	/// <summary>
	/// Implements ICreateNetworkSettingsRegistryFileJob
	/// </summary>
	[BackgroundJobStaticInfo(BackgroundJobType.CreateNetworkSettingsRegistryFileForBootCdJob, IsCancelable = true)]
	public sealed class CreateNetworkSettingsRegistryFileJob : ChildBackgroundJob, ICreateNetworkSettingsRegistryFileJob
	{
		#region Constructors and Destructor

		/// <summary>
		/// Initializes a new instance of the CreateNetworkSettingsRegistryFileJob class.
		/// </summary>
		/// <param name="request">Request parameters</param>
		public CreateNetworkSettingsRegistryFileJob(CreateNetworkSettingsRegistryFileJobRequest request)
			: base(request)
		{
			this.Summary = request.Summary;
		}

		#endregion Constructors and Destructor

		#region Public Properties

		/// <summary>
		/// Gets the boot cd creation request
		/// </summary>
		public new CreateNetworkSettingsRegistryFileJobRequest Request
		{
			get { return (CreateNetworkSettingsRegistryFileJobRequest)base.Request; }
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
		/// Gets or sets IO facade.
		/// </summary>
		[ExternalDependency]
		public IIOFacade IOFacade { get; set; }

		/// <summary>
		/// Gets job action task to be performed in <see cref="Task"/>
		/// </summary>
		protected override Action JobActionInternal
		{
			get { return this.CreateNetworkSettingsRegistryFileTask; }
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

		private void CreateNetworkSettingsRegistryFileTask()
		{
			this.CancellationToken.ThrowIfCancellationRequested();

			// Only the file name goes into the status message, not the full path.
			this.ParentJob.StatusWriter.WriteStatus(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.WritingNetworkSettingsToFile, Path.GetFileName(this.Request.RegFilePath)));

			// The using block closes and flushes the writer before Progress is set, so the file is
			// complete once the job reports 100.
			using (var file = this.IOFacade.File.CreateText(this.Request.RegFilePath))
			{
				// A .reg file must start with this header line followed by a blank line, or it is
				// not accepted for import.
				file.WriteLine(@"Windows Registry Editor Version 5.00");
				file.WriteLine();

				// Every section header names a key under HKEY_LOCAL_MACHINE\WinPE-..., so the keys
				// are written to wherever that path resolves when the file is imported.
				file.WriteLine(@"[HKEY_LOCAL_MACHINE\WinPE-Software]");
				file.WriteLine();

				var machinePath = string.Format(CultureInfo.InvariantCulture, @"[HKEY_LOCAL_MACHINE\WinPE-{0}]", WhiteLabelStrings.RootRegistryKey);

				file.WriteLine(machinePath);
				file.WriteLine();

				// The same key header is written twice. The first section only creates the key;
				// this second one holds its values.
				file.WriteLine(machinePath);
				// Each value is written as a double-quoted string, which the .reg format reads as
				// REG_SZ.
				file.WriteLine(string.Format(CultureInfo.InvariantCulture, "\"network_ip_address\"=\"{0}\"", this.Request.IpAddress));
				file.WriteLine(string.Format(CultureInfo.InvariantCulture, "\"network_subnet_mask\"=\"{0}\"", this.Request.SubnetMask));
				file.WriteLine(string.Format(CultureInfo.InvariantCulture, "\"network_def_gateway\"=\"{0}\"", this.Request.DefaultGateway));
				file.WriteLine(string.Format(CultureInfo.InvariantCulture, "\"network_dns_server\"=\"{0}\"", this.Request.DnsServer));
			}

			this.Progress = 100;
		}

		#endregion Other Methods
	}
}
