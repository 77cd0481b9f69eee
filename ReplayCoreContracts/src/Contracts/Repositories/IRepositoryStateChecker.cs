using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Checks that a repository can be used now.
    /// </summary>
    public interface IRepositoryStateChecker
    {
        /// <summary>
        /// Throws when the repository's storage cannot be reached.
        /// </summary>
        void ValidateRepositoryAvailable(Guid repositoryId);
    }
}
