using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using ProtoBuf;

namespace Replay.Agent.Contracts.Transfer
{
    /// <summary>
    /// The physical disks of a volume.
    /// </summary>
    [ProtoContract(IgnoreListHandling = true)]
    [CollectionDataContract(Name = "volumePhysicalDisks", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumePhysicalDisksCollection : List<VolumePhysicalDisk>
    {
        /// <summary>
        /// The items as one repeated field: the dedupe engine's type model keeps this collection as a
        /// sub-type of object, which protobuf-net allows only for a type it does not treat as a list.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public List<VolumePhysicalDisk> ProtoBufItems
        {
            get { return new List<VolumePhysicalDisk>(this); }

            set
            {
                Clear();
                if (value != null)
                {
                    foreach (var item in value)
                    {
                        Add(item);
                    }
                }
            }
        }

        public VolumePhysicalDisksCollection()
        {
        }

        public VolumePhysicalDisksCollection(IEnumerable<VolumePhysicalDisk> items)
            : base(items)
        {
        }
    }
}
