using System.IO;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Diagnostics
{
    /// <summary>
    /// Collects diagnostic information and the appliance server's logs.
    /// </summary>
    public interface ICoreDiagnosticsService
    {
        IBackgroundJob StartGatheringDiagnosticInfo(CollectDiagnosticInfoJobRequest request);

        void StartCollectServerLogsJob();

        /// <summary>
        /// Copies the newest log archive to the stream; nothing when there is none.
        /// </summary>
        void GetServerLogs(Stream logStream);

        ServerLogsInfo GetServerLogsInfo();
    }
}
