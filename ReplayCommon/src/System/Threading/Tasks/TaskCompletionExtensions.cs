namespace System.Threading.Tasks
{
    /// <summary>
    /// Helpers for waiting on tasks.
    /// </summary>
    public static class TaskCompletionExtensions
    {
        /// <summary>
        /// Blocks until the task has ended, whether it ran to completion, faulted or was canceled, without
        /// throwing its exception; returns the final status.
        /// </summary>
        public static TaskStatus WaitForCompletionStatus(this Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            try
            {
                task.Wait();
            }
            catch (AggregateException)
            {
                // The outcome is read from the status; the caller observes the fault itself if it wants to.
            }

            return task.Status;
        }
    }
}
