using System;
using System.Threading;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// An action that runs for a while and can be waited for or continued.
    /// </summary>
    public interface IProlongedAction
    {
        void Wait();

        bool Wait(int millisecondsTimeout);

        void Wait(CancellationToken cancellationToken);

        IProlongedAction ContinueWith(Action action);

        IProlongedAction ContinueWith(Action action, JobStatusFlags statusFlags, bool executeSynchronously);

        IProlongedAction ContinueWith(Action<BackgroundJobInfo> action, JobStatusFlags statusFlags, bool executeSynchronously);
    }
}
