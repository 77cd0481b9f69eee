using System;
using System.Linq;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts;

namespace Replay.Core.Implementation.Transfer.Scheduling.Planning.Implementation
{
    /// <summary>
    /// Requests a transfer at every step of the intervals of the protection group's schedule: for
    /// an interval from 08:00 to 18:00 with a step of one hour, at 08:00, 09:00 and so on up to
    /// 18:00 of each day that has the interval.
    /// </summary>
    public class IntervalRequestPlan : IntervalPlanBase
    {
        /// <summary>
        /// How far ahead the plan looks for the next interval: one week covers every day of a
        /// weekly schedule.
        /// </summary>
        private const int DaysToLookAhead = 8;

        public IntervalRequestPlan(TransferRequest request, IConfigReadingHelper configReadingHelper)
            : base(ActionType.Request, request, configReadingHelper)
        {
        }

        protected override DateTime? SelectNextTime(DateTime from, bool isFirst)
        {
            DateTime? best = null;
            for (int day = 0; day < DaysToLookAhead && !best.HasValue; day++)
            {
                var date = from.Date.AddDays(day);
                foreach (var interval in GetIntervals(date.DayOfWeek))
                {
                    var candidate = SelectNextInInterval(date, interval.StartTime, interval.EndTime, interval.Step, from, isFirst);
                    if (candidate.HasValue && (!best.HasValue || candidate.Value < best.Value))
                    {
                        best = candidate;
                    }
                }
            }

            return best;
        }

        private static DateTime? SelectNextInInterval(DateTime date, TimeSpan startTime, TimeSpan endTime, TimeSpan step, DateTime from, bool isFirst)
        {
            var time = date.Add(startTime);
            var end = date.Add(endTime < startTime ? endTime.Add(TimeSpan.FromDays(1)) : endTime);

            // A zero step is one transfer at the start of the interval.
            if (step <= Constants.NullStep)
            {
                return IsAfter(time, from, isFirst) ? time : (DateTime?)null;
            }

            if (time < from)
            {
                var steps = (long)Math.Ceiling((from - time).Ticks / (double)step.Ticks);
                time = time.AddTicks(steps * step.Ticks);
            }

            while (time <= end)
            {
                if (IsAfter(time, from, isFirst))
                {
                    return time;
                }

                time = time.Add(step);
            }

            return null;
        }

        private static bool IsAfter(DateTime time, DateTime from, bool isFirst)
        {
            return isFirst ? time >= from : time > from;
        }
    }
}
