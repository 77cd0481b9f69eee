/*
 * Converts a mountability check queue entry into an info object by copying its id, last error and
 * status. A null entry gives null, and an entry without a job gets Guid.Empty as its job id.
 */
using Replay.Core.Contracts.Exchange.MountabilityChecks;

namespace Replay.Core.Implementation.Exchange.MountabilityChecks.ExtensionMethods
{
    public static class MountabilityCheckQueueEntryExtensions
    {
        public static MountabilityCheckQueueEntryInfo ToEntryInfo(this IMountabilityCheckQueueEntry entry)
        {
            if (entry == null)
            {
                return null;
            }
            return new MountabilityCheckQueueEntryInfo
            {
                Id = entry.Id,
                LastError = entry.LastError,
                JobId = entry.MountabilityCheckJob == null ? System.Guid.Empty : entry.MountabilityCheckJob.Id,
                Status = entry.Status
            };
        }
    }
}
