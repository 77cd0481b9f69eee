/*
 * States of an export queue entry. Created is 0, so an unset status reads as Created.
 */
namespace Replay.Core.Contracts.Export
{
    public enum ExportQueueEntryStatus
    {
        Created = 0,
        Queued,
        WaitingInQueue,
        InProgress,
        Completed,
        Cancelled,
        Terminated,
        Invalid,
    }
}
