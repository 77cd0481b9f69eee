namespace Replay.Core.Implementation.Rollup
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// The links of a version of a file in a repository: its parent and its children.
    /// </summary>
    [DataContract]
    public class FileVersionDependency
    {
        public FileVersionDependency()
        {
            ChildVersionNumbers = new List<ulong>();
        }

        [DataMember(Order = 1)]
        public ulong FileVersionNumber { get; set; }

        [DataMember(Order = 2)]
        public ulong ParentNumber { get; set; }

        [DataMember(Order = 3)]
        public List<ulong> ChildVersionNumbers { get; set; }
    }
}
