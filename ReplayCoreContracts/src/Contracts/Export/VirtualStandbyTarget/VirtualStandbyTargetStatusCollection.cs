/*
 * The list that GetVirtualStandbyTargetStatus returns, serialized as a named collection of
 * statuses, one per agent.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    [CollectionDataContract(Name = "virtualStandbyTargetStatuses", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualStandbyTargetStatusCollection : List<VirtualStandbyTargetStatus>
    {
        public VirtualStandbyTargetStatusCollection()
        {
        }

        /// <summary>
        /// Copies the given statuses in their order, so the list can be built from any sequence.
        /// </summary>
        public VirtualStandbyTargetStatusCollection(IEnumerable<VirtualStandbyTargetStatus> items)
            : base(items)
        {
        }
    }
}
