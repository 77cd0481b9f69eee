using System.Collections.Generic;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Replay.Common.Contracts.Transfer
{
    /// <summary>
    /// The paths of the files that the shadow copy of a volume left on it (under System Volume
    /// Information), as the agent reports them after a snapshot.
    /// </summary>
    [ProtoContract(IgnoreListHandling = true)]
    [CollectionDataContract(Name = "shadowCopyFiles", ItemName = "file", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ShadowCopyFilesCollection : List<string>
    {
        /// <summary>
        /// The items as one repeated field: the dedupe engine's type model keeps this collection as a
        /// sub-type of object, which protobuf-net allows only for a type it does not treat as a list.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public List<string> ProtoBufItems
        {
            get { return new List<string>(this); }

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

        public ShadowCopyFilesCollection()
        {
        }

        public ShadowCopyFilesCollection(IEnumerable<string> files)
            : base(files)
        {
        }
    }
}
