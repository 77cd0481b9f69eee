/*
 * Cached record of one file. Only its id is in the data contract; the serializer writes and reads
 * the specification's metadata and version entries as separate records.
 */
using System.Runtime.Serialization;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

namespace Replay.Core.Implementation.Repositories.Caching
{
    [DataContract(Name = "cachedFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    [System.Serializable]
    public class CachedFile
    {
        public CachedFile()
        {
            Specification = new FileSpecification();
        }

        public CachedFile(ulong id)
            : this()
        {
            Id = id;
        }

        /// <summary>
        /// Not in the contract; CachingFile keeps Versions in step with the file's live versions.
        /// </summary>
        public FileSpecification Specification { get; set; }

        [DataMember(Name = "id", Order = 1)]
        public ulong Id { get; set; }
    }
}
