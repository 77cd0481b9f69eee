/*
 * Builds the two kinds of queue entry: an export entry from an export request, and a deploy entry
 * from a cloud deploy request. Each is handed the queue service.
 */
using Replay.Core.Contracts.Cloud.Deployment;

namespace Replay.Core.Contracts.Export
{
    public interface IExportQueueEntryFactory
    {
        IExportQueueEntry CreateExportQueueEntry(IExportQueueService service, ExportJobRequest exportJobRequest);

        IDeployQueueEntry CreateDeployQueueEntry(IExportQueueService service, DeployCloudVirtualMachineJobRequest deployCloudVirtualMachineJobRequest);
    }
}
