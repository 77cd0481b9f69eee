/*
 * The scheduling service specialized to report configurations; it adds no members.
 */
using Replay.Core.Contracts.Scheduling;

namespace Replay.Core.Contracts.AutoReporting
{
    public interface IAutoReportService : ISchedulingService<AutoReportConfiguration>
    {
    }
}
