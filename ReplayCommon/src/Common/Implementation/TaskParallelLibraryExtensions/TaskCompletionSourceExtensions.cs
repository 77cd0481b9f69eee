namespace Replay.Common.Implementation.TaskParallelLibraryExtensions
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Helpers for task completion sources.
    /// </summary>
    public static class TaskCompletionSourceExtensions
    {
        /// <summary>
        /// Copies the outcome of a finished task (its result, faults or cancellation) onto the
        /// source, unless the source is completed already. Returns whether the source took it.
        /// </summary>
        public static bool TrySetFromTask<TResult>(this TaskCompletionSource<TResult> source, Task task)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            switch (task.Status)
            {
                case TaskStatus.Canceled:
                    return source.TrySetCanceled();
                case TaskStatus.Faulted:
                    return source.TrySetException(task.Exception.InnerExceptions);
                case TaskStatus.RanToCompletion:
                    var withResult = task as Task<TResult>;
                    return source.TrySetResult(withResult != null ? withResult.Result : default(TResult));
                default:
                    throw new InvalidOperationException("The task has not finished");
            }
        }
    }
}
