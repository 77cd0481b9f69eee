/*
 * Describes one export waiting in or run from the queue: the agent it belongs to, its priority,
 * its request and job, the volume images it holds, and its status and last error. It also has
 * calls to start or cancel it.
 */
using System;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// An export waiting in or run from the export queue.
    /// </summary>
    public interface IExportQueueEntry
    {
        event EventHandler Ended;

        Guid AgentId { get; }

        string AgentDisplayName { get; }

        IExportJob ExportJob { get; }

        Guid Id { get; }

        ExportJobPriority Priority { get; }

        Exception LastError { get; }

        /// <summary>
        /// Status is the only settable member, so code outside the entry can change it.
        /// </summary>
        ExportQueueEntryStatus Status { get; set; }

        VolumeImageIdsCollection VolumeImageIds { get; }

        ExportJobRequest ExportJobRequest { get; }

        void StartExport();

        void Cancel();
    }
}
