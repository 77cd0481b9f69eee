using System;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Waiting helpers for the task a background job runs on.
    /// </summary>
    public static class BackgroundJobTaskExtensions
    {
        private static readonly TimeSpan _completionTimeout = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Waits up to a minute for the task to end; returns whether it ended in that time.
        /// </summary>
        public static bool WaitMinuteForCompletion(this Task task)
        {
            return task.Wait(_completionTimeout);
        }
    }
}
