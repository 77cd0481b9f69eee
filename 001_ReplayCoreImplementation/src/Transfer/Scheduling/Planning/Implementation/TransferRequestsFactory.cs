/*
 * Builds one transfer request for each protection group of each agent. Each request takes the
 * group's volumes and id, and its priority comes from the agent's transfer configuration. The
 * single-agent overloads wrap one agent in an array and reuse the same query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Queuing.Implementation;
using Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts;

namespace Replay.Core.Implementation.Transfer.Scheduling.Planning.Implementation
{
    public class TransferRequestsFactory : ITransferRequestsFactory
    {
        public IEnumerable<TransferRequest> CreateFor(IEnumerable<IProtectedAgent> agents)
        {
            // The query is deferred, so configuration Get calls run when the result is enumerated,
            // and run again on each enumeration. They run once per agent, not once per group.
            return from i in agents.Select(agent => new
            {
                id = agent.Id,
                protectionConfig = agent.Configuration.OfProtection.Get(),
                transferConfig = agent.Configuration.OfTransfer.Get()
            })
                   from pg in i.protectionConfig.ProtectionGroups 
                   select new TransferRequest(i.id, pg.VolumeNames.AsVolumeNames())
                   {
                       ProtectionGroupId = pg.Id,
                       Priority = i.transferConfig == null ? TransferQueueEntry.DefaultPriority : (int)i.transferConfig.Priority
                   };
        }

        public IEnumerable<TransferRequest> CreateFor(IProtectedAgent agent)
        {
            return CreateFor(new [] { agent });
        }

        public TransferRequest Create(IProtectedAgent agent, Guid protectionGroupId)
        {
            // First throws InvalidOperationException when the agent has no group with this id.
            // Enumeration stops at the first match.
            return CreateFor(agent).First(request => request.ProtectionGroupId == protectionGroupId);
        }
    }
}
