/*
 * A serializable list of repository file-system GUIDs that travels under its own collection data
 * contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using System.Linq;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Ids of repository files (file systems) to work on.
    /// </summary>
    [CollectionDataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class RepositoryFileSystemIdCollection : Collection<Guid>
    {
        public RepositoryFileSystemIdCollection()
        {
        }

        /// <summary>
        /// A null sequence gives an empty collection instead of throwing; ToList copies the ids, so
        /// later changes to the source do not reach this collection.
        /// </summary>
        public RepositoryFileSystemIdCollection(IEnumerable<Guid> ids)
            : base(ids == null ? new List<Guid>() : ids.ToList())
        {
        }
    }
}
