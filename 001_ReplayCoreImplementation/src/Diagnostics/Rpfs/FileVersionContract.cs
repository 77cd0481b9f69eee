using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Diagnostics.Rpfs
{
    [DataContract(Namespace = "http://replay.com/diagnostics/rpfs")]
    public class FileVersionContract : BaseRpfsObjectContract
    {
        [DataMember]
        public ulong Number { get; set; }

        /// <summary>
        /// The number of the version this one is based on; 0 for a first version.
        /// </summary>
        [DataMember]
        public ulong ParentNumber { get; set; }

        [DataMember]
        public ulong Size { get; set; }

        [DataMember]
        public DateTimeOffset Created { get; set; }

        [DataMember]
        public DateTimeOffset Modified { get; set; }
    }
}
