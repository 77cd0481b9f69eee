/*
 * Base for transfer plans built from interval schedule items. The constructor loads the protection
 * group's schedule configuration once through the config helper, and subclasses then query each
 * weekday's items from it.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Transfer.TransferSchedule;
using Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts;

namespace Replay.Core.Implementation.Transfer.Scheduling.Planning.Implementation
{
    public abstract class IntervalPlanBase : TransfersPlanBase
    {
        protected TransferScheduleConfiguration Configuration { get; private set; }


        /// <summary>
        /// Keeps only the interval entries of that day and drops other item types; each call builds
        /// a new array.
        /// </summary>
        protected IntervalTransferScheduleItem[] GetIntervals(DayOfWeek dayOfWeek)
        {
            return Configuration[dayOfWeek].TransferScheduleItems.OfType<IntervalTransferScheduleItem>().ToArray();
        }

        protected IntervalPlanBase(ActionType actionType, TransferRequest request, IConfigReadingHelper configReadingHelper)
            : base(actionType, request, configReadingHelper.IsForPaused)
        {
            Configuration = configReadingHelper.SelectProtectionGroupConfig().TransferScheduleConfiguration;
        }      
    }
}
