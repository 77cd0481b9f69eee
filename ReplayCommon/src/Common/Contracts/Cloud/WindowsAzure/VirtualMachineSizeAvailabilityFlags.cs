using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    /// <summary>
    /// Defines bit flags that can be combined: 1 | 2 = 3 marks a size enabled for both the current
    /// and the selected subscription. None is 0.
    /// </summary>
    [Flags]
    public enum VirtualMachineSizeAvailabilityFlags
    {
        None = 0,
        AvailableAndEnabledForCurrentSubscription = 1,
        AvailableAndEnabledForSelectedSubscription = 2,
        AvailableButNotEnabledForCurrentSubscription = 4
    }
}
