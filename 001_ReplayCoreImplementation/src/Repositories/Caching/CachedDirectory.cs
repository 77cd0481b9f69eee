/*
 * Serializable tree node for the cached file system, holding a specification, a numeric id, and
 * lists of child directories and files. Only the specification and id are in the data contract.
 * RepositoryFileSystemCacheSerializer writes the child lists itself after the parent record and
 * rebuilds them with Add on read.
 */
using System.Runtime.Serialization;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.Repositories.Caching;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Repositories.Caching
{
    [DataContract(Name = "cachedDirectory", Namespace = "http://ralridor.com/management/api/2010/05")]
    [System.Serializable]
    public class CachedDirectory : ICachedRootDirectory
    {
        /// <summary>
        /// Starts with empty child lists and a blank specification, so callers can Add children or
        /// set specification fields right away without a null check.
        /// </summary>
        public CachedDirectory()
        {
            Subdirectories = new ConcurrentList<CachedDirectory>();
            Files = new ConcurrentList<CachedFile>();
            Specification = new DirectorySpecification();
        }

        public CachedDirectory(ulong id)
            : this()
        {
            Id = id;
        }

        /// <summary>
        /// Not a data member: the serializer stores the child count and then each child record, so
        /// reading depends on this list accepting Add.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "It requires for serialization")]
        public ConcurrentList<CachedDirectory> Subdirectories { get; set; }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "It requires for serialization")]
        public ConcurrentList<CachedFile> Files { get; set; }

        [DataMember(Name = "specification", Order = 1)]
        public DirectorySpecification Specification { get; set; }

        [DataMember(Name = "id", Order = 2)]
        public ulong Id { get; set; }
    }
}
