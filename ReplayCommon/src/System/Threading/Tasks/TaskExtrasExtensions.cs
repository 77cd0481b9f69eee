namespace System.Threading.Tasks
{
    /// <summary>
    /// Extensions of tasks that every file importing System.Threading.Tasks sees.
    /// </summary>
    public static class TaskExtrasExtensions
    {
        /// <summary>
        /// Rethrows the exception of a completed task that failed (inside an AggregateException, as
        /// Wait does); a task that has not completed is a caller's error.
        /// </summary>
        public static void PropagateExceptions(this Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            if (!task.IsCompleted)
            {
                throw new InvalidOperationException("The task has not completed.");
            }

            if (task.IsFaulted)
            {
                task.Wait();
            }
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

        /// <summary>
        /// Observes the exception of the task, so that a failure nobody waits for is not reported as unobserved.
        /// </summary>
        public static Task<TResult> IgnoreExceptions<TResult>(this Task<TResult> task)
        {
            return (Task<TResult>)((Task)task).IgnoreExceptions();
        }
    }
}
