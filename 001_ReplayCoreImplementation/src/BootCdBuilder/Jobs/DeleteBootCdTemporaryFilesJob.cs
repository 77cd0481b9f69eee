namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Threading;

	using Replay.Common.Contracts.Security;
	using Replay.Common.Implementation.Security;
	using Replay.Common.Implementation.Utilities;
	using Replay.Common.Implementation.Utilities.IOWrappers;
	using Replay.Core.Contracts.BackgroundJobs;
	using Replay.Core.Contracts.BootCdBuilder.Jobs;
	using Replay.Core.Contracts.Events;
	using Replay.Core.Contracts.Events.EventDefinitions.BootCd;
	using Replay.Core.Contracts.Utilities;
	using Replay.Core.Implementation.BackgroundJobs;
	using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

	/// <summary>
	/// Implements IDeleteBootCdTemporaryFilesJob
	/// </summary>
	[BackgroundJobStaticInfo(BackgroundJobType.DeleteBootCdTemporaryFilesJob, IsCancelable = true)]
	public sealed class DeleteBootCdTemporaryFilesJob : ChildBackgroundJob, IDeleteBootCdTemporaryFilesJob
	{
		#region Constructors and Destructor

		/// <summary>
		/// Initializes a new instance of the <see cref="DeleteBootCdTemporaryFilesJob"/> class.
		/// </summary>
		/// <param name="request">Request parameters</param>
		public DeleteBootCdTemporaryFilesJob(DeleteBootCdTemporaryFilesJobRequest request)
			: base(request)
		{
			this.Summary = request.Summary;
		}

		#endregion Constructors and Destructor

		#region Public Properties

		/// <summary>
		/// Gets Delete temporary files request
		/// </summary>
		public new DeleteBootCdTemporaryFilesJobRequest Request
		{
			get { return (DeleteBootCdTemporaryFilesJobRequest)base.Request; }
		}

		/// <summary>
		/// Gets parent job which started the Delete temporary files task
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
		/// Gets or sets events service
		/// </summary>
		[ExternalDependency]
		public IEventsService EventsService { get; set; }

		/// <summary>
		/// Gets job action task to be performed in <see cref="Task"/>
		/// </summary>
		protected override Action JobActionInternal
		{
			get { return this.DeleteFilesTask; }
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

		private void DeleteFilesTask()
		{
			// The cleanup path is emptied and removed only when it exists; a path already gone
			// leaves nothing to clean up.
			if (this.IOFacade.Directory.Exists(this.Request.PathToCleanUp))
			{
				// A directory is selected when its full returned path contains the template
				// anywhere, not only in the last segment.
				var tempDirectories = this.IOFacade.Directory.GetDirectories(this.Request.PathToCleanUp).Where(d => d.Contains(this.Request.TemporaryDirectoryNameTemplate)).ToList();
				var directoryHelper = new DirectoryHelper(null);
				// Files are counted before any removal so progress can be a share of a fixed
				// total.
				var totalFilesToDelete = this.DetermineWorkToDo(tempDirectories);
				ulong totalFilesDeleted = 0;
				directoryHelper.OnDeleteFile += (s, args) =>
					{
						// Multiplying before dividing keeps integer precision: with 200 files, the
						// 50th deletion reports 50 * 100 / 200 = 25.
						this.Progress = Convert.ToUInt64(++totalFilesDeleted * 100 / totalFilesToDelete);
					};
				foreach (var directory in tempDirectories)
				{
					// Directories are removed one at a time, and the job's token is passed to each
					// call.
					directoryHelper.RemoveDirectory(directory, this.CancellationToken);
				}

				// Once the temporary subdirectories are gone, the entries left directly under the
				// cleanup path are deleted as files.
				var cleanUpPathEntries = this.IOFacade.Directory.EnumerateFileSystemEntries(this.Request.PathToCleanUp);
				foreach (var path in cleanUpPathEntries)
				{
					this.IOFacade.File.Delete(path);
				}

				// This delete is non-recursive, so the directory must already be empty and the steps
				// above have to clear it first.
				this.IOFacade.Directory.Delete(this.Request.PathToCleanUp, false);
			}

			this.Progress = 100;
		}

		/// <summary>
		/// Sums the recursive file counts of all given directories while the privileges below are
		/// held.
		/// </summary>
		private ulong DetermineWorkToDo(System.Collections.Generic.IEnumerable<string> directories)
		{
			ulong result = 0;

			// We need to enable specific privileges to avoid SACL permission
			// errors when getting filesystem entries.
			using (Privileges.Enable(PrivilegeName.SE_BACKUP))
			using (Privileges.Enable(PrivilegeName.SE_RESTORE))
			using (Privileges.Enable(PrivilegeName.SE_MANAGE_VOLUME))
			{
				// The privileges cover only the counting inside this block and are released in
				// reverse order when it ends. Directory removal runs without them.
				result = directories.Aggregate(result, (current, directory) => current + this.GetTotalFilesCount(directory));
			}

			return result;
		}

		/// <summary>
		/// Files directly in path plus those in all subdirectories, counted recursively.
		/// </summary>
		private ulong GetTotalFilesCount(string path)
		{
			var sum = (ulong)this.IOFacade.Directory.GetFiles(path).Length;
			return this.IOFacade.Directory.GetDirectories(path).Aggregate(sum, (current, subPath) => current + this.GetTotalFilesCount(subPath));
		}

		#endregion Other Methods
	}

	/// <summary>
	/// Our message publisher for the Delete temporary files.
	/// </summary>
	public class DeleteBootCdTemporaryFilesJobReportingComponent : BackgroundJobReportingComponent
	{
		#region Static Fields

		/// <summary>
		/// List of all events that differ from the default event map.
		/// </summary>
		private static readonly System.Collections.Generic.Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap = new System.Collections.Generic.Dictionary<BackgroundJobEventType, Type>
		{
			{ BackgroundJobEventType.Started, typeof(DeleteBootCdTemporaryFilesStartedEvent) },
			{ BackgroundJobEventType.Completed, typeof(DeleteBootCdTemporaryFilesCompletedEvent) },
			{ BackgroundJobEventType.Canceled, typeof(DeleteBootCdTemporaryFilesCanceledEvent) },
			{ BackgroundJobEventType.Failed, typeof(DeleteBootCdTemporaryFilesFailedEvent) }
		};

		#endregion Static Fields

		#region Constructors and Destructor

		/// <summary>
		/// Initializes a new instance of the <see cref="DeleteBootCdTemporaryFilesJobReportingComponent"/> class.
		/// </summary>
		/// <param name="owner">Job being observed</param>
		public DeleteBootCdTemporaryFilesJobReportingComponent(Contracts.BackgroundJobs.IBackgroundJob owner)
			: base(owner, OverriddenEventsMap)
		{
		}

		#endregion Constructors and Destructor

		#region Other Methods

		/// <summary>
		/// When implemented in a derived class, returns events details for reporting purposes
		/// </summary>
		/// <returns>
		/// Events details
		/// </returns>
		protected override System.Collections.Generic.IEnumerable<Core.Contracts.Events.EventDefinitions.EventDetailsInfo> SelectDetailsInfoInternal()
		{
			// This runs lazily when the details are enumerated, and the cast requires the owner's
			// request to be a DeleteBootCdTemporaryFilesJobRequest.
			var ownerRequest = (DeleteBootCdTemporaryFilesJobRequest)this.Owner.Request;
			// Reports which boot CD the cleanup belongs to and which temporary path it cleared.
			yield return new DeleteBootCdTemporaryFilesEventDetailsInfo
			{
				BootCdFilePath = ownerRequest.RelatedBootCd,
				CurrentTemporaryPath = ownerRequest.PathToCleanUp
			};
		}

		#endregion Other Methods
	}
}
