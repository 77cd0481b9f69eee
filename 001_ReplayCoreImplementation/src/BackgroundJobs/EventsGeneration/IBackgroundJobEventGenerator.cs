using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.BackgroundJobs.EventsGeneration
{
    /// <summary>
    /// Represents an entity that controls background job monitoring and event generation.
    /// </summary>
    public interface IBackgroundJobEventGenerator
    {
        /// <summary>
        /// Occurs when a job completes.
        /// </summary>
        event EventHandler<BackgroundJobEventArgs> JobCompleted;

        /// <summary>
        /// Called when a job completes.
        /// </summary>
        /// <param name="sender">The background job that completed.</param>
        /// <param name="eventArgs">The event arguments.</param>
        void OnJobCompleted( IBackgroundJob sender, BackgroundJobEventArgs eventArgs );
    }
}
