/*
 * Event data that carries the appliance's new health status. The constructor fixes the status, and
 * handlers can only read it.
 */
using System;
using Replay.Core.Contracts.Appliance.Health;

namespace Replay.Core.Contracts.Appliance.Events
{
    public class ApplianceStatusChangedEventArgs : EventArgs
    {
        public ApplianceStatusChangedEventArgs(HealthStatus status)
        {
            Status = status;
        }

        public HealthStatus Status { get; private set; }
    }
}
