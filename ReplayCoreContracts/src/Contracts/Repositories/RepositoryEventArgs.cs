/*
 * Event data that carries a list of repository ids, always non-null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Linq;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Names the repositories an event is about.
    /// </summary>
    public class RepositoryEventArgs : EventArgs
    {
        public RepositoryEventArgs(IEnumerable<Guid> repositoryIds)
        {
            // ToList copies the ids, so later changes to the caller's sequence don't show here. A
            // null argument becomes an empty list, so RepositoryIds is never null.
            RepositoryIds = repositoryIds == null ? new List<Guid>() : repositoryIds.ToList();
        }

        public IList<Guid> RepositoryIds { get; private set; }
    }
}
