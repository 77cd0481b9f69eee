/*
 * Creates a volume image within a recovery point. VolumeImageBuilderBase does the setup and
 * disposal, and this class adds only StartWrite, which passes block writes on to the snapshot
 * builder given at construction.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Implementation.RecoveryPoints
{
	/// <summary>
	/// A class which implements the IVolumeImageBuilder, used to create a volume image in a specified recovery point.
	/// </summary>
	public sealed class VolumeImageBuilder : VolumeImageBuilderBase, IVolumeImageBuilder
	{
		public VolumeImageBuilder(IRecoveryPointsStorage recoveryPointsStorage, VolumeImageBuilderParameters parameters, AgentAssociation agentAssociation, IImplementationDependentVolumeSnapshotBuilder snapshotBuilder, IVolumeImageFactory volumeImageFactory)
			: base(recoveryPointsStorage, parameters, agentAssociation, snapshotBuilder, volumeImageFactory)
		{
		}

		public Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength)
		{
			// The task comes back without being awaited, so the caller sees the write's completion
			// and any failure through it. The cast relies on SnapshotBuilder returning the builder
			// type accepted by the constructor.
			return ((IImplementationDependentVolumeSnapshotBuilder)SnapshotBuilder).StartWrite(data, blockOffset, blockLength);
		}

		[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
				 Justification = "we do")]
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
	}
}
