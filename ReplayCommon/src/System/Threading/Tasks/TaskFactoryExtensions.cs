namespace System.Threading.Tasks
{
    /// <summary>
    /// Completed tasks made through a task factory (the request handlers answer a request that fails before
    /// any work with a faulted task).
    /// </summary>
    public static class TaskFactoryExtensions
    {
        public static Task FromException(this TaskFactory factory, Exception exception)
        {
            var completion = new TaskCompletionSource<object>();
            completion.SetException(exception);
            return completion.Task;
        }

        public static Task<TResult> FromResult<TResult>(this TaskFactory factory, TResult result)
        {
            return Task.FromResult(result);
        }
    }
}
