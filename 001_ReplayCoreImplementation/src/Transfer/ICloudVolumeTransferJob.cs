/*
 * A transfer job that exposes information about the volume image it concerns.
 */
using Cloud.DRaaS.Common.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Transfer
{
	public interface ICloudVolumeTransferJob
	{
		VolumeImageInfo VolumeImageInfo { get; }
	}
}
