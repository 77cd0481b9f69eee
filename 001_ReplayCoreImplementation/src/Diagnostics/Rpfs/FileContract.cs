/*
 * Describes one file in the diagnostics dump: its id, the id of the directory holding it, and its
 * file specification.
 */
using System.Runtime.Serialization;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

namespace Replay.Core.Implementation.Diagnostics.Rpfs
{
    [DataContract(Namespace = "http://replay.com/diagnostics/rpfs")]
    public class FileContract : BaseRpfsObjectContract
    {
        [DataMember]
        public ulong Id { get; set; }

        [DataMember]
        public ulong OwnerId { get; set; }

        [DataMember]
        public FileSpecification Specification { get; set; }
    }
}
