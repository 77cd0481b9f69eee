/*
 * A hosted service with one call, which sends new Core events to the portal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.CloudCommunication
{
    public interface ICoreEventsSenderService : IService
    {
        void SendNewCoreEventsToPortal();
    }
}
