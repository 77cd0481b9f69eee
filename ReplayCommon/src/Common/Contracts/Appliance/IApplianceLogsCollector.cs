using System.Threading;

namespace Replay.Common.Contracts.Appliance
{
    /// <summary>
    /// Collects the logs of the appliance host (its hardware and management software) into a local folder.
    /// </summary>
    public interface IApplianceLogsCollector
    {
        /// <summary>
        /// Writes the collected logs into <paramref name="logsPath"/>; stops when the token is cancelled.
        /// </summary>
        void CollectApplianceLogs(string logsPath, CancellationToken cancellationToken);
    }
}
