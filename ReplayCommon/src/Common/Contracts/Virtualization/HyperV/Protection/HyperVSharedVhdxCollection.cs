/*
 * A list of shared virtual hard disk descriptions, serialized as sharedVirtualDisks; it adds only
 * constructors to List.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV.Protection
{
    /// <summary>
    /// The shared virtual hard disks of a Hyper-V cluster.
    /// </summary>
    [CollectionDataContract(Name = "sharedVirtualDisks", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVSharedVhdxCollection : List<HyperVSharedVhdx>
    {
        public HyperVSharedVhdxCollection()
        {
        }

        /// <summary>
        /// Copies the items in their order; a null sequence throws ArgumentNullException, as List's
        /// constructor does.
        /// </summary>
        public HyperVSharedVhdxCollection(IEnumerable<HyperVSharedVhdx> items)
            : base(items)
        {
        }
    }
}
