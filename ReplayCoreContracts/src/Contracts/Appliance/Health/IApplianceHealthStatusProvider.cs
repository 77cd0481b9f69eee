/*
 * Returns the appliance's health, and the result may be the virtual or the physical subclass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Health
{
    public interface IApplianceHealthStatusProvider
    {
        ApplianceHealthStatus GetApplianceHealthStatus();
    }
}
