/*
 * List of Hyper-V machine summaries serialized as hyperVVirtualMachineSummaries, which can be
 * built empty or from an existing sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    [CollectionDataContract(Name = "hyperVVirtualMachineSummaries", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVVirtualMachineSummaryCollection : List<HyperVVirtualMachineSummary>
    {
        public HyperVVirtualMachineSummaryCollection()
        {
        }

        /// <summary>
        /// Copies the sequence's items; a null sequence makes the List constructor throw
        /// ArgumentNullException.
        /// </summary>
        public HyperVVirtualMachineSummaryCollection(IEnumerable<HyperVVirtualMachineSummary> items)
            : base(items)
        {
        }
    }
}
