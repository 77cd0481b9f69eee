using System;

namespace Replay.Core.Contracts.Transfer.TransferSchedule
{
    /// <summary>
    /// New transfer schedules.
    /// </summary>
    public static class TransferScheduleConfigurationFactory
    {
        /// <summary>
        /// The step of the default schedule.
        /// </summary>
        public static readonly TimeSpan DefaultStep = TimeSpan.FromHours(1);

        /// <summary>
        /// With <paramref name="withDefaultSchedule"/>, a snapshot every hour around the clock on every day;
        /// otherwise every day with an empty agenda.
        /// </summary>
        public static TransferScheduleConfiguration Create(bool withDefaultSchedule)
        {
            var configuration = new TransferScheduleConfiguration();
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                var agenda = configuration[day];
                if (withDefaultSchedule)
                {
                    agenda.TransferScheduleItems.Add(new IntervalTransferScheduleItem(TimeSpan.Zero, new TimeSpan(23, 59, 59), DefaultStep));
                }
            }

            return configuration;
        }
    }
}
