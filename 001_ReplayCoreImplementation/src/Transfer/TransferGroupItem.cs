/*
 * Plain data holder that groups, for one transfer, its parameters, the snapshot response, the
 * agent metadata, the volume components and the volume groups.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
	public class TransferGroupItem
	{
		public TransferParameters Parameters { get; set; }
		public TakeSnapshotResponse TakeSnapshotResponse { get; set; }
		public AgentMetadata AgentMetadata { get; set; }

		/// <summary>
		/// Both collection properties are settable and stay null until assigned; nothing here
		/// checks what is assigned.
		/// </summary>
		[SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "It's more convenient this way")]
		public IEnumerable<VolumeComponents> VolumeComponents { get; set; }
		[SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "It's more convenient this way")]
		public VolumeGroupsCollection VolumeGroups { get; set; }
	}
}
