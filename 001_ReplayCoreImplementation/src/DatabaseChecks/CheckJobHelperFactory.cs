/*
 * Builds check job helpers that share the injected mount factory and mount service, each with its
 * own rule for naming a volume image's mount subfolder; the Guid overload puts every image of one
 * job under a folder named after its id.
 */
using System;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Mounts;

namespace Replay.Core.Implementation.DatabaseChecks
{
	public class CheckJobHelperFactory : ICheckJobHelperFactory
	{
		public CheckJobHelperFactory(ILocalMountService localMountService, ILocalMountFactory localMountFactory)
		{
			_localMountFactory = localMountFactory;
			_localMountService = localMountService;
		}

		public ICheckJobHelper Create(Guid jobId)
		{
			// The lambda ignores the image, so all images share one subfolder: the job id in
			// Guid's default hyphenated format.
			return Create(x => jobId.ToString());
		}

		public ICheckJobHelper Create(Func<IVolumeImage, string> mountSubfolderFunc)
		{
			return new CheckJobHelper(_localMountFactory, _localMountService, mountSubfolderFunc);
		}

		#region Fields

		private readonly ILocalMountFactory _localMountFactory;
		private readonly ILocalMountService _localMountService;

		#endregion
	}
}
