using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Runs one call at a time: a caller that comes while a call runs does not start another one
    /// but waits for the running one and gets its result (or its exception). The next caller after
    /// it finished starts a new call. A caller's token only ends its own wait, not the running call.
    /// </summary>
    public class SingletonTask<T>
    {
        private readonly object _lock = new object();
        private Task<T> _current;

        public T Execute(Func<T> function, CancellationToken cancellationToken)
        {
            if (function == null)
            {
                throw new ArgumentNullException("function");
            }

            Task<T> task;
            lock (_lock)
            {
                if (_current == null || _current.IsCompleted)
                {
                    _current = Task.Factory.StartNew(function, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                }

                task = _current;
            }

            try
            {
                task.Wait(cancellationToken);
            }
            catch (AggregateException ex)
            {
                Exception inner = ex.Flatten().InnerException ?? ex;
                ExceptionDispatchInfo.Capture(inner).Throw();
            }

            return task.Result;
        }
    }

    /// <summary>
    /// <see cref="SingletonTask{T}"/> for calls without a result.
    /// </summary>
    public class SingletonTask
    {
        private readonly SingletonTask<bool> _task = new SingletonTask<bool>();

        public void Execute(Action action, CancellationToken cancellationToken)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            _task.Execute(() =>
            {
                action();
                return true;
            }, cancellationToken);
        }
    }
}
