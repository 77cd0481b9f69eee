/*
 * List of Defect serialized as a "defects" element with one "defect" element per item.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    [CollectionDataContract(Name = "defects", ItemName = "defect", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DefectsCollection : List<Defect>
    {
    }
}
