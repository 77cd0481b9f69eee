/*
 * Describes one repository in the diagnostics dump: its id, its name and its root directory, plus
 * an error record beside the inherited DumpError.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Diagnostics.Rpfs
{
    [DataContract(Namespace = "http://replay.com/diagnostics/rpfs")]
    public class RepositoryContract : BaseRpfsObjectContract
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DirectoryContract RootDirectory { get; set; }

        [DataMember]
        public WCFClientBase.ServerError ErrorDetails { get; set; }
    }
}
