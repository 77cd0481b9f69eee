/*
 * Describes one directory of a repository's file system in the diagnostics dump: its id, the id of
 * the directory holding it, and its specification, serialized as a data contract.
 */
using System.Runtime.Serialization;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

namespace Replay.Core.Implementation.Diagnostics.Rpfs
{
    [DataContract(Namespace = "http://replay.com/diagnostics/rpfs")]
    public class DirectoryContract : BaseRpfsObjectContract
    {
        [DataMember]
        public ulong Id { get; set; }

        /// <summary>
        /// The id of the parent directory; 0 for the root.
        /// </summary>
        [DataMember]
        public ulong OwnerId { get; set; }

        [DataMember]
        public DirectorySpecification Specification { get; set; }
    }
}
