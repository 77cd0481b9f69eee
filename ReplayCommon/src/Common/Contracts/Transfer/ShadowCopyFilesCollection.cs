using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Transfer
{
    /// <summary>
    /// The paths of the files that the shadow copy of a volume left on it (under System Volume
    /// Information), as the agent reports them after a snapshot.
    /// </summary>
    [CollectionDataContract(Name = "shadowCopyFiles", ItemName = "file", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ShadowCopyFilesCollection : List<string>
    {
        public ShadowCopyFilesCollection()
        {
        }

        public ShadowCopyFilesCollection(IEnumerable<string> files)
            : base(files)
        {
        }
    }
}
