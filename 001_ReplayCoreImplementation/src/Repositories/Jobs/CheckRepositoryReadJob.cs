/*
 * Verifies that a repository's stored data can be read, as a cancelable background job.
 * Initialization looks up the repository by the request's id and builds the summary text. The job
 * action then branches on repository type. O3E and Phantom repositories are mounted if needed and
 * then verified, with progress fed back into the job. Every other type falls through with no work.
 */
using System;
using System.Threading;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.O3E;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Repositories.Jobs
{
	[BackgroundJobStaticInfo(BackgroundJobType.CheckRepository, IsCancelable = true, JobProgressUnitName = "bytes")]
	public sealed class CheckRepositoryReadJob : ChildBackgroundJob, ICheckRepositoryJob
	{
		[ExternalDependency]
		public IRepositoriesProvider RepositoriesProvider { get; set; }

		private IRepository _checkedRepository;

		public CheckRepositoryReadJob(CheckRepositoryReadRequest request)
				: base(request)
		{
		}

		public new CheckRepositoryReadRequest Request
		{
			get { return (CheckRepositoryReadRequest)base.Request; }
		}

		public Guid RepositoryId
		{
			get { return Request.RepositoryId; }
		}

		protected override Action JobActionInternal
		{
			get { return CheckRepositoryTask; }
		}

		protected override void InitializeJobInternal()
		{
			IRepository foundRepository;
			// When the id is not in the provider, the field stays null and the summary falls back
			// to the raw id string instead of a name.
			if (RepositoriesProvider.AllRepositories.TryGetValue(Request.RepositoryId, out foundRepository))
				_checkedRepository = foundRepository;

			Summary = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.CheckRepositoryReadingData, _checkedRepository != null ? _checkedRepository.Name : Request.RepositoryId.ToString());
		}

		private void CheckRepositoryTask()
		{
			// File, tape, library, Diffread, S3 and SAFS variants hit an empty case, so the job
			// finishes without checking anything.
			switch (_checkedRepository.RepositoryType)
			{
				case RepositoryType.File:
				case RepositoryType.EmbeddedTape:
				case RepositoryType.PhysicalTape:
				case RepositoryType.Library:
					break;
				case RepositoryType.Phantom:
					var phantomRepository = (Replay.Core.Contracts.O3E.Phantom.IO3ERepository) _checkedRepository;
					// Mounting first when the status is Unmounted or Unavailable lets the
					// verification read the data; other statuses are used as they are.
					if ((phantomRepository.Status == RepositoryStatus.Unmounted) || (phantomRepository.Status == RepositoryStatus.Unavailable))
						phantomRepository.Mount();
					Phase = RepositoriesLocalization.CheckingReadingData;
					// Total is fixed at 100 and the callback's done value is copied straight into
					// Progress, ignoring its total argument.
					TotalWork = 100;
					Progress = 0;
					phantomRepository.VerifyReadingData(CancellationToken, (done, total) => Progress = done);
					break;
				case RepositoryType.O3E:
					var o3eRepository = (IO3ERepository)_checkedRepository;
					if ((o3eRepository.Status == RepositoryStatus.Unmounted) || (o3eRepository.Status == RepositoryStatus.Unavailable))
						o3eRepository.Mount();
					Phase = RepositoriesLocalization.CheckingReadingData;
					TotalWork = 100;
					Progress = 0;
					o3eRepository.VerifyReadingData(CancellationToken, (done, total) => Progress = done);
					break;
				case RepositoryType.Diffread:
					break;
				case RepositoryType.S3:
					break;
				case RepositoryType.SAFS:
					break;
				case RepositoryType.ExtendedSAFS:
					break;
			}
		}
	}
}
