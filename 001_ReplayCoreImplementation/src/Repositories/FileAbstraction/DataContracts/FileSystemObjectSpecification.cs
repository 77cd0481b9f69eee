using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    /// <summary>
    /// What an RPFS file of a directory or a file of the repository file system holds besides its
    /// entries: its name and dates.
    /// </summary>
    [DataContract(Name = "fileSystemObject", Namespace = "http://backup-service.example/management/api/2010/05")]
    [KnownType(typeof(DirectorySpecification))]
    [KnownType(typeof(FileSpecification))]
    public abstract class FileSystemObjectSpecification
    {
        protected FileSystemObjectSpecification()
        {
            Metadata = new MetadataSpecification();
        }

        [DataMember(Name = "metadata", Order = 1)]
        public MetadataSpecification Metadata { get; set; }
    }
}
