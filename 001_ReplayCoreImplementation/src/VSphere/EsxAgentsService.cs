/*
 * Creates virtual machine agents, files them under a server agent, re-points existing ones at a
 * new server, and merges auto-protection lists into a server agent's settings.
 * AddEsxVirtualMachineAgent fills in a missing descriptor id, has the agents service create the
 * agent, then attaches it to the server agent and registers it. MergeEsxVirtualMachineAgent looks
 * up the request's id among the provider's virtual machine agents. An unknown id goes down the add
 * path; a known agent gets its host URI and login rewritten and is attached to the target.
 * MergeAutoProtectedObjects matches objects by id without regard to case and unions their ignored
 * machines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.VSphere;
using Replay.Logging;

namespace Replay.Core.Implementation.VSphere
{
    /// <summary>
    /// Adds the agents of virtual machines under the agents of protected ESXi servers and vCenters, and moves them
    /// from one server agent to another when two agents turn out to be the same inventory.
    /// </summary>
    public class EsxAgentsService : IEsxAgentsService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IAgentsService _agentsService;
        private readonly IAgentsProvider _agentsProvider;

        public EsxAgentsService(IAgentsService agentsService, IAgentsProvider agentsProvider)
        {
            _agentsService = agentsService;
            _agentsProvider = agentsProvider;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null server agent, request or descriptor. The
        /// request's descriptor is changed in place, so the caller sees the id chosen here.
        /// Cancellation is checked only before the id lookup and before creation. Once CreateAgent
        /// has returned an ESX agent, attaching and registering are not interrupted.
        /// </summary>
        public IEsxVirtualMachineAgent AddEsxVirtualMachineAgent(IEsxServerAgent esxServerAgent, AddAgentRequest addAgentRequest, CancellationToken cancellationToken)
        {
            if (esxServerAgent == null)
            {
                throw new ArgumentNullException(nameof(esxServerAgent));
            }

            if (addAgentRequest == null || addAgentRequest.Descriptor == null)
            {
                throw new ArgumentNullException(nameof(addAgentRequest));
            }

            cancellationToken.ThrowIfCancellationRequested();
            var descriptor = addAgentRequest.Descriptor;
            if (descriptor.Id == Guid.Empty)
            {
                // The id a virtual machine was protected with stays in its extra configuration; a machine never
                // protected gets a new one.
                descriptor.Id = _agentsService.VerifyConnect(descriptor);
                if (descriptor.Id == Guid.Empty)
                {
                    descriptor.Id = Guid.NewGuid();
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The `as` cast turns any other agent type into null. That case throws before the
            // agent is attached or registered.
            var agent = _agentsService.CreateAgent(addAgentRequest) as IEsxVirtualMachineAgent;
            if (agent == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The agent created for '{0}' is not an ESX virtual machine agent.", descriptor.DisplayName));
            }

            // The agent is attached to its server agent before the agents service registers it.
            esxServerAgent.AddVirtualMachineAgent(agent);
            _agentsService.AddAgent(agent, true);
            _logger.Info("Virtual machine '{0}' ({1}) of '{2}' is protected", agent.DisplayName, agent.Id, esxServerAgent.DisplayName);
            return agent;
        }

        /// <summary>
        /// The lookup key is the request descriptor's id as given, without the empty-id handling of
        /// the add path. The add path is called with CancellationToken.None, so a merge cannot be
        /// cancelled there.
        /// </summary>
        public void MergeEsxVirtualMachineAgent(IEsxServerAgent targetEsxServerAgent, AddAgentRequest addAgentRequest)
        {
            if (targetEsxServerAgent == null)
            {
                throw new ArgumentNullException(nameof(targetEsxServerAgent));
            }

            if (addAgentRequest == null || addAgentRequest.Descriptor == null)
            {
                throw new ArgumentNullException(nameof(addAgentRequest));
            }

            IEsxVirtualMachineAgent agent;
            if (!_agentsProvider.EsxVirtualMachineAgents.TryGetValue(addAgentRequest.Descriptor.Id, out agent))
            {
                // A machine the Core does not protect yet is protected under the target.
                AddEsxVirtualMachineAgent(targetEsxServerAgent, addAgentRequest, CancellationToken.None);
                return;
            }

            // The machine keeps its agent and recovery points; it is now reached through the target server, with
            // the target's login.
            var targetCredentials = targetEsxServerAgent.Descriptor == null ? null : targetEsxServerAgent.Descriptor.Credentials;
            // HostUri is always replaced with the request's. Credentials are replaced only when
            // the target has a descriptor with non-null credentials; otherwise the agent keeps its
            // current login.
            agent.Configuration.ProtectionSettings.Change(settings =>
            {
                settings.HostUri = addAgentRequest.Descriptor.HostUri;
                if (targetCredentials != null)
                {
                    settings.Credentials = targetCredentials;
                }
            });
            // No AddAgent call follows, unlike the add path, because the provider already holds
            // this agent.
            targetEsxServerAgent.AddVirtualMachineAgent(agent);
            _logger.Info("Virtual machine agent '{0}' ({1}) moved to '{2}'", agent.DisplayName, agent.Id, targetEsxServerAgent.DisplayName);
        }

        /// <summary>
        /// Returns without touching the target's settings when the input is null, empty, or holds
        /// only null entries.
        /// </summary>
        public void MergeAutoProtectedObjects(IEsxServerAgent targetEsxServerAgent, IEnumerable<EsxAutoProtectedObject> autoProtectedObjects)
        {
            if (targetEsxServerAgent == null)
            {
                throw new ArgumentNullException(nameof(targetEsxServerAgent));
            }

            // ToList materialises the filtered input once, before the settings change starts.
            var toMerge = (autoProtectedObjects ?? Enumerable.Empty<EsxAutoProtectedObject>()).Where(x => x != null).ToList();
            if (toMerge.Count == 0)
            {
                return;
            }

            targetEsxServerAgent.Configuration.EsxServerProtectionSettings.Change(settings =>
            {
                if (settings.AutoProtectedObjects == null)
                {
                    settings.AutoProtectedObjects = new List<EsxAutoProtectedObject>();
                }

                foreach (var autoProtectedObject in toMerge)
                {
                    // Matching by id ignores case, so "VM-1" and "vm-1" are one object. Entries
                    // added earlier in this loop are matched too. A second input with the same id
                    // therefore merges into the first instead of adding a duplicate.
                    var existing = settings.AutoProtectedObjects.FirstOrDefault(x => string.Equals(x.Id, autoProtectedObject.Id, StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                    {
                        settings.AutoProtectedObjects.Add(autoProtectedObject);
                        continue;
                    }

                    // An object both agents auto-protect keeps the machines either of them ignores.
                    var ignored = (existing.IgnoredVirtualMachines ?? new List<string>())
                        .Union(autoProtectedObject.IgnoredVirtualMachines ?? new List<string>(), StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // Only the ignored list is merged; every other field of a matching input
                    // object is dropped. Union keeps the existing order and then appends new
                    // names, ignoring case. Existing ["a","B"] merged with ["b","c"] gives
                    // ["a","B","c"].
                    existing.IgnoredVirtualMachines = ignored;
                }
            });
        }
    }
}
