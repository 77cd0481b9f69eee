/*
 * Adds no members; only its type tells it apart.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Scheduling
{
    [DataContract(Namespace = "http://replay.com/scheduling")]
    public class DailyScheduleConfiguration : ScheduleConfiguration
    {
    }
}
