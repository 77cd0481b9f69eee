using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [ProtoContract(IgnoreListHandling = true)]
    [CollectionDataContract(Name = "oracleDataFileCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleDataFileCollection : List<OracleDataFile>
    {
        /// <summary>
        /// The items as one repeated field: the dedupe engine's type model keeps this collection as a
        /// sub-type of object, which protobuf-net allows only for a type it does not treat as a list.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public List<OracleDataFile> ProtoBufItems
        {
            get { return new List<OracleDataFile>(this); }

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

        public OracleDataFileCollection() { }

        public OracleDataFileCollection(IEnumerable<OracleDataFile> collection) : base(collection) { }
    }
}
