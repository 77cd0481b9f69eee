namespace Replay.Common.Implementation.TaskParallelLibraryExtensions
{
    using System;
    using System.Linq;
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
        /// Tells whether the task ended faulted or canceled.
        /// </summary>
        public static bool IsFaultedOrCanceled(this Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            return task.IsFaulted || task.IsCanceled;
        }

        /// <summary>
        /// Tells whether the task was canceled: it ended canceled, or it failed with nothing but
        /// <see cref="OperationCanceledException"/>s.
        /// </summary>
        public static bool IsTaskCancelled(this Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            return task.IsCanceled
                || (task.IsFaulted && task.Exception.Flatten().InnerExceptions.All(exception => exception is OperationCanceledException));
        }
    }
}
