using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Represents an entity that retrieves the repositories involved in background jobs or background job requests.
    /// </summary>
    public interface IBackgroundJobRepositoriesRetriever
    {
        /// <summary>
        /// Gets the repositories involved in the given job.
        /// </summary>
        /// <param name="job">The background job.</param>
        /// <returns>A collection containing the repositories involved in the given job.</returns>
        IEnumerable<Guid> GetRepositoriesInvolvedIn( IBackgroundJob job );

        /// <summary>
        /// Gets the repositories involved in the given request.
        /// </summary>
        /// <param name="request">The background job request.</param>
        /// <returns>A collection containing the repositories involved in the given request.</returns>
        IEnumerable<Guid> GetRepositoriesInvolvedIn( BackgroundJobRequest request );
    }
}
