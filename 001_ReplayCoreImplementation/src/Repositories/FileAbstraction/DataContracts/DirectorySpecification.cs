using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    /// <summary>
    /// A directory of the repository file system and its entries.
    /// </summary>
    [DataContract(Name = "directory", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class DirectorySpecification : FileSystemObjectSpecification
    {
        public DirectorySpecification()
        {
            Entries = new DirectoryEntryCollection();
        }

        [DataMember(Name = "entries", Order = 2)]
        public DirectoryEntryCollection Entries { get; set; }
    }
}
