namespace Replay.Core.Implementation.Limitation
{
    using System;

    using Replay.Common.WhiteLabeling.Contracts;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Limitation;
    using Replay.Core.Contracts.Scheduling;
    using Replay.Logging;

    /// <summary>
    /// Holds the limitations of the edition in use. They start as the limitations of the plain
    /// software edition (none of the limitation sets enabled, no cap on simultaneous rollups,
    /// archives allowed to the cloud) and change only when the licence applies other limitations
    /// through ApplyVersionLimitations.
    /// </summary>
    public class VersionLimitationManager : IVersionLimitationManager
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private static readonly TimeSpan DefaultTransferInterval = TimeSpan.FromHours(1);

        private readonly object _sync = new object();

        private VersionLimitations _versionLimitations;

        public VersionLimitationManager(IEventGenerator eventGenerator, IWhiteLabelingService whiteLabelingService)
        {
            EventGenerator = eventGenerator;
            _versionLimitations = new VersionLimitations
            {
                ProductAlias = whiteLabelingService.WhiteLabelingInfo.CoreProductName,
                RollupLimitations = { MaxNumberOfSimultaneousRollups = uint.MaxValue },
                ArchiveLimitations = { CanArchiveToCloud = true }
            };
        }

        public event EventHandler<VersionLimitations> VersionLimitationsChanged;

        public VersionLimitations VersionLimitation
        {
            get
            {
                lock (_sync)
                {
                    return _versionLimitations;
                }
            }
        }

        public IEventGenerator EventGenerator { get; private set; }

        /// <summary>
        /// A new schedule each time (callers keep and change it): one transfer an hour, all day.
        /// </summary>
        public Replay.Core.Contracts.Transfer.TransferSchedule.TransferScheduleConfiguration DefaultTransferSchedule
        {
            get
            {
                var schedule = Replay.Core.Contracts.Transfer.TransferSchedule.TransferScheduleConfigurationFactory.Create(false);
                foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
                {
                    schedule[day].TransferScheduleItems.Add(
                        new Replay.Core.Contracts.Transfer.TransferSchedule.IntervalTransferScheduleItem(TimeSpan.Zero, new TimeSpan(23, 59, 59), DefaultTransferInterval));
                }

                return schedule;
            }
        }

        /// <summary>
        /// Puts the limitations of the licence in force and tells the limited services.
        /// </summary>
        public void ApplyVersionLimitations(VersionLimitations versionLimitations)
        {
            if (versionLimitations == null)
            {
                throw new ArgumentNullException("versionLimitations");
            }

            lock (_sync)
            {
                if (string.IsNullOrEmpty(versionLimitations.ProductAlias))
                {
                    versionLimitations.ProductAlias = _versionLimitations.ProductAlias;
                }

                _versionLimitations = versionLimitations;
            }

            _logger.Info("Version limitations of '{0}' applied.", versionLimitations.ProductAlias);
            var handler = VersionLimitationsChanged;
            if (handler != null)
            {
                handler(this, versionLimitations);
            }
        }
    }
}
