using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    /// <summary>
    /// A subdirectory or file of a directory: the RPFS file that holds its specification.
    /// </summary>
    [DataContract(Name = "directoryEntry", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class DirectoryEntry
    {
        [DataMember(Name = "specificationFileId", Order = 1)]
        public ulong SpecificationFileId { get; set; }

        [DataMember(Name = "isDirectory", Order = 2)]
        public bool IsDirectory { get; set; }
    }
}
