/*
 * Holds a capacity license state with percentage and consumption figures as plain settable
 * properties, with no calculation or validation.
 */
using Replay.Core.Contracts.Licensing;

namespace Replay.Core.Implementation.Licensing
{
   public class CapacityNotificationInfo
   {
      public CapacityLicenseState CapacityLicenseState { get; set; }

      public int Percent { get; set; }

      public int NotificationPercent { get; set; }

      public double TotalConsumed { get; set; }

      public double ConsumedByCore { get; set; }
   }
}
