using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    /// <summary>
    /// A version of a file: the RPFS file that holds its specification and when it last changed.
    /// </summary>
    [DataContract(Name = "fileVersionEntry", Namespace = "http://backup-service.example/management/api/2010/05")]
    [Serializable]
    public class FileVersionEntry
    {
        [DataMember(Name = "specificationFileId", Order = 1)]
        public ulong SpecificationFileId { get; set; }

        [DataMember(Name = "modified", Order = 2)]
        public DateTime Modified { get; set; }
    }
}
