namespace System.Threading.Tasks
{
    /// <summary>
    /// Extensions of tasks that every file importing System.Threading.Tasks sees.
    /// </summary>
    public static class TaskExtrasExtensions
    {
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
