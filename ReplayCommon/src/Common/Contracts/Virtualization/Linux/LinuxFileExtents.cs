using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Replay.Common.Contracts.Virtualization.Linux
{
    [ProtoContract(IgnoreListHandling = true)]
    [CollectionDataContract(Name = "linuxFileExtents", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LinuxFileExtents : List<LinuxFileExtent>
    {
        /// <summary>
        /// The items as one repeated field: the dedupe engine's type model keeps this collection as a
        /// sub-type of object, which protobuf-net allows only for a type it does not treat as a list.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public List<LinuxFileExtent> ProtoBufItems
        {
            get { return new List<LinuxFileExtent>(this); }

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
    }
}
