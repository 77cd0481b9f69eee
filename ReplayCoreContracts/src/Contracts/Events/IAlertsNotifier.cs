/*
 * Takes events to notify about and new alert settings for the core and for each agent id. It can
 * stop its queue processing and is disposable.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Events.Configuration;

namespace Replay.Core.Contracts.Events
{
    public interface IAlertsNotifier : IDisposable
    {
        void AddEvent(IEvent alert);

        void RefreshSettings(AlertNotificationGroupsCollection coreSettings, IDictionary<Guid, AlertNotificationGroupsCollection> agentsSettings);

        void StopAlertsQueueProcessing();
    }
}
