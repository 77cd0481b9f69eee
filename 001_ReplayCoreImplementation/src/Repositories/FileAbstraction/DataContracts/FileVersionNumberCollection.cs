using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    /// <summary>
    /// Numbers of file versions (for example the children of a version).
    /// </summary>
    [ProtoContract(IgnoreListHandling = true)]
    [CollectionDataContract(Name = "versionNumbers", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class FileVersionNumberCollection : Collection<ulong>
    {
        /// <summary>
        /// The items as one repeated field: the dedupe engine's type model keeps this collection as a
        /// sub-type of object, which protobuf-net allows only for a type it does not treat as a list.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public List<ulong> ProtoBufItems
        {
            get { return new List<ulong>(this); }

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
