/*
 * Event data that carries a repository's GUID and name together with the RepositoryStatus it now
 * has.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    public class RepositoryStatusChangedEventArgs : EventArgs
    {
        public Guid RepositoryId { get; set; }

        public string RepositoryName { get; set; }

        /// <summary>
        /// Aliased values compare equal here, for example Online equals Mounted.
        /// </summary>
        public RepositoryStatus NewStatus { get; set; }
    }
}
