using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using ProtoBuf;

namespace Replay.Core.Contracts.Repositories.FileAbstraction
{
    /// <summary>
    /// The versions in the staging directory of one agent.
    /// </summary>
    [ProtoContract(IgnoreListHandling = true)]
    [CollectionDataContract]
    public class StagingAreaFileMetadataCollection : Collection<StagingAreaFileMetadata>
    {
        /// <summary>
        /// The items as one repeated field: the dedupe engine's type model keeps this collection as a
        /// sub-type of object, which protobuf-net allows only for a type it does not treat as a list.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public List<StagingAreaFileMetadata> ProtoBufItems
        {
            get { return new List<StagingAreaFileMetadata>(this); }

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
