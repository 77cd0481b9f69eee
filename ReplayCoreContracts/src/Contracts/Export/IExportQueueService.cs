/*
 * Exports and cloud deploys are enqueued by request and each gets a Guid back. An entry is then
 * found by that id, and entries can be cancelled by id, per agent or all at once. The factory
 * hands every entry this service, and the two Completed methods take a finished export or deploy
 * entry back.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Cloud.Deployment;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// The queue of exports (and of the cloud deploys that follow them): runs up to the configured
    /// number at a time, one-time exports first.
    /// </summary>
    public interface IExportQueueService
    {
        ExportQueueServiceConfiguration Configuration { get; set; }

        Guid EnqueueExport(ExportJobRequest exportJobRequest);

        /// <summary>
        /// Enqueues an export together with the deploy tied to it, and returns a
        /// ForceExportWithDeployResponse instead of a single id.
        /// </summary>
        ForceExportWithDeployResponse EnqueueExportWithDeploy(ExportJobRequest exportJobRequest, DeployCloudVirtualMachineJobRequest deployCloudVirtualMachineJobRequest);

        Guid EnqueueDeploy(DeployCloudVirtualMachineJobRequest deployCloudVirtualMachineJobRequest);

        ICollection<IExportQueueEntry> GetQueueContents();

        IExportQueueEntry FindEntry(Guid exportId);

        void CancelAllExports();

        void CancelAllForAgent(IAgent agent);

        void CancelAllEnqueuedForAgent(IAgent agent);

        void CancelExports(Guid[] exportIds);

        void WriteConfiguration(ExportQueueServiceConfiguration config);

        void ExportQueueEntryCompleted(IExportQueueEntry completedEntry);

        string GetAgentDisplayNameById(Guid agentId);

        void DeployQueueEntryCompleted(IDeployQueueEntry completedEntry);

        /// <summary>
        /// Deploy entries are looked up apart from export entries, which FindEntry returns.
        /// </summary>
        IDeployQueueEntry FindDeployEntry(Guid deployEntryId);

        IEnumerable<IDeployQueueEntry> GetDeployQueueContents();
    }
}
