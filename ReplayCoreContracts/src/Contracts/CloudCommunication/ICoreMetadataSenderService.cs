/*
 * A hosted service with one call, which sends Core metadata to the portal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.CloudCommunication
{
    public interface ICoreMetadataSenderService : IService
    {
        /// <summary>
        /// agentIdsToSend is optional and null by default.
        /// </summary>
        void SendCoreMetadataToPortal(AgentIdsCollection agentIdsToSend = null);
    }
}
