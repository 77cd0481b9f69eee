namespace Replay.Core.Contracts.RecoveryPoints.Components.Oracle
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using ProtoBuf;

    /// <summary>
    /// Oracle databases.
    /// </summary>
    [ProtoContract(IgnoreListHandling = true)]
    [CollectionDataContract]
    public class OracleDatabaseCollection : List<OracleDatabase>
    {
        /// <summary>
        /// The items as one repeated field: the dedupe engine's type model keeps this collection as a
        /// sub-type of object, which protobuf-net allows only for a type it does not treat as a list.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public List<OracleDatabase> ProtoBufItems
        {
            get { return new List<OracleDatabase>(this); }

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

        public OracleDatabaseCollection()
        {
        }

        public OracleDatabaseCollection(IEnumerable<OracleDatabase> items)
            : base(items)
        {
        }
    }
}
