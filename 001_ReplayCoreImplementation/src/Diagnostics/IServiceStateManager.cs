/*
 * Reports the service's current state and whether it can be cancelled, and offers Restart, Stop
 * and Cancel. Restart and Stop each take a flag that says whether to cancel all jobs.
 */
using Replay.Core.Contracts.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Diagnostics
{
    public interface IServiceStateManager
    {
        ServiceState CurrentState { get; }

        bool CanBeCanceled { get; }

        void Restart(bool cancelAllJobs);

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Stop", Justification = "Service can stop")]
        void Stop(bool cancelAllJobs);

        void Cancel();
    }
}
