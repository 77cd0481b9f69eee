/*
 * Raises JobCompleted after copying the handler to a local, so an unsubscribe between the null
 * check and the call cannot leave it null, and does nothing when there are no subscribers.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.BackgroundJobs.EventsGeneration
{
    public class BackgroundJobEventGenerator : IBackgroundJobEventGenerator
    {
        public event EventHandler<BackgroundJobEventArgs> JobCompleted;

        public void OnJobCompleted(IBackgroundJob sender, BackgroundJobEventArgs eventArgs)
        {
            EventHandler<BackgroundJobEventArgs> handler = JobCompleted;

            if (handler != null)
            {
                handler(sender, eventArgs);
            }
        }
    }
}
