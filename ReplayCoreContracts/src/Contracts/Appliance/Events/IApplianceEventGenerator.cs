/*
 * Declares one operation that turns the given appliance details into an appliance event. It
 * returns nothing, so no result is reported back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Appliance.Health;
using Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents;

namespace Replay.Core.Contracts.Appliance.Events
{
    public interface IApplianceEventGenerator
    {
        void GenerateApplianceEvent(ApplianceDetailsInfo applianceEvent);
    }
}
