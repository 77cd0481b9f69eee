/*
 * Declares a cloud replication transfer child job and prolonged action that exposes transmitted
 * data as a ulong.
 */
#region Namespaces

using Replay.Core.Contracts.BackgroundJobs;

#endregion

namespace Replay.Core.Implementation.Replication.Cloud
{
    public interface ICloudReplicationTransferJob :
        IChildBackgroundJob,
        IProlongedAction
    {
        ulong TransmittedData { get; }
    }
}
