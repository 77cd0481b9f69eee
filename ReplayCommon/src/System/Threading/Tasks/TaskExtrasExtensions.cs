namespace System.Threading.Tasks
{
    /// <summary>
    /// Extensions of tasks that every caller reaches through its using of System.Threading.Tasks.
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
    }
}
