namespace Replay.Common.Implementation.TaskParallelLibraryExtensions
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Helpers for tasks.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Tells whether the task ran to completion (it neither faulted nor was canceled).
        /// </summary>
        public static bool IsCompletedSuccessfully(this Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            return task.Status == TaskStatus.RanToCompletion;
        }

        /// <summary>
        /// Observes the exception of the task, so that a failure nobody waits for is not reported as unobserved.
        /// </summary>
        public static Task IgnoreExceptions(this Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            task.ContinueWith(
                t =>
                {
                    var ignored = t.Exception;
                },
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }
    }
}
