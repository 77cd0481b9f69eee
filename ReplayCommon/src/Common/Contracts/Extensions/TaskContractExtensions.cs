namespace Replay.Common.Contracts.Extensions
{
    using System.Threading.Tasks;

    /// <summary>
    /// Task helpers for the files that take them from this namespace.
    /// </summary>
    public static class TaskContractExtensions
    {
        /// <summary>
        /// Observes the exception of the task, so that a failure nobody waits for is not reported as unobserved.
        /// </summary>
        public static Task IgnoreExceptions(this Task task)
        {
            return Implementation.TaskParallelLibraryExtensions.TaskExtensions.IgnoreExceptions(task);
        }
    }
}
