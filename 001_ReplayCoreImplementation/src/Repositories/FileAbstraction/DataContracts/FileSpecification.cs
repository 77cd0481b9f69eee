using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    /// <summary>
    /// A file of the repository file system and its versions.
    /// </summary>
    [DataContract(Name = "file", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class FileSpecification : FileSystemObjectSpecification
    {
        public FileSpecification()
        {
            Versions = new FileVersionEntryCollection();
        }

        [DataMember(Name = "versions", Order = 2)]
        public FileVersionEntryCollection Versions { get; set; }

        /// <summary>
        /// A copy with its own version list, so that it can be written while the original changes.
        /// </summary>
        public FileSpecification ShallowCopy()
        {
            var copy = (FileSpecification)MemberwiseClone();
            copy.Versions = new FileVersionEntryCollection(Versions);
            return copy;
        }
    }
}
