/*
 * Builds localized AgentNotFoundException instances whose messages name the kind of agent that was
 * looked up and its id. CreateAgentNotFoundException picks a display name by the generic agent
 * interface from a name table, formats the not-found template with it, and wraps the result
 * through CreateException. CreateDeletedAgentInfoNotFoundException uses the plain agent product
 * name instead. All text comes from AgentsLocalization templates filled with the white-labeled
 * agent product name.
 */
using System;
using System.Collections.Generic;

using Replay.Core.Contracts.Agents;
using Replay.Localization.Base.Contracts;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Contracts.HyperV.Agents;

namespace Replay.Core.Implementation.Agents
{
    public class AgentNotFoundExceptionFactory : IAgentNotFoundExceptionFactory
    {
        private readonly IWhiteLabelingService _whiteLabelingService;

        /// <summary>
        /// Static, so the table built on the first call is shared by every instance of the factory
        /// and never rebuilt; product names read later from the white-labeling service do not reach
        /// it.
        /// </summary>
        private static Dictionary<Type, string> _agentsProductNames;

        public AgentNotFoundExceptionFactory(IWhiteLabelingService whiteLabelingService)
        {
            _whiteLabelingService = whiteLabelingService;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "CreateAgentNotFoundException", Justification = "method name, for developers only")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "AgentNotFoundExceptionFactory", Justification = "class name, for developers only")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "only type needed")]
        public AgentNotFoundException CreateAgentNotFoundException<TAgent>(Guid agentId, Exception innerException = null)
            where TAgent : class, IAgent
        {
            // Fills a localized per-type template with the white-labeled agent product name; used
            // only while building the name table below.
            Func<string, string> format = (template) => SafeFormatter.Format(AgentsLocalization.Culture, template, _whiteLabelingService.WhiteLabelingInfo.AgentProductName);

            if (_agentsProductNames == null)
            {
                _agentsProductNames = new Dictionary<Type, string>
                {
                    { typeof (IAgent), _whiteLabelingService.WhiteLabelingInfo.AgentProductName },
                    { typeof (IProtectedAgent), format(AgentsLocalization.ProtectedAgent) },
                    { typeof (IReplicatedAgent), format(AgentsLocalization.ReplicatedAgent) },
                    { typeof (IClusterAgent), format(AgentsLocalization.ClusterAgent) },
                    { typeof (IClusterNodeAgent), format(AgentsLocalization.ClusterNodeAgent) },
                    { typeof (IHyperVVirtualMachineAgent), format(AgentsLocalization.HyperVVirtualMachineAgent) },
                    { typeof (IHyperVServerAgent), format(AgentsLocalization.HyperVVirtualMachineAgent) },
                };
            }

            AgentNotFoundException result;
            try
            {
                // The lookup uses the exact TAgent type, not its base interfaces, so a TAgent
                // missing from the table raises KeyNotFoundException even if it derives from a
                // listed interface.
                result = CreateException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.AgentNotFound,
                    _agentsProductNames[typeof(TAgent)], agentId), innerException);
            }
            catch (KeyNotFoundException)
            {
                // Turns a missing table entry into NotImplementedException naming the type, so
                // each new agent interface passed as TAgent needs its own row in the table above.
                throw new NotImplementedException("Implementation for AgentNotFoundExceptionFactory.CreateAgentNotFoundException<"
                    + typeof(TAgent).Name + "> is Missing.");
            }
            return result;
        }

        public AgentNotFoundException CreateDeletedAgentInfoNotFoundException(Guid agentId, Exception innerException = null)
        {
            return CreateException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.InfoOfDeletedAgentNotFound, _whiteLabelingService.WhiteLabelingInfo.AgentProductName,
                agentId), innerException);
        }

        private static AgentNotFoundException CreateException(string message, Exception innerException = null)
        {
            // Uses the one-argument constructor when there is no inner exception rather than
            // passing null through.
            return innerException == null
                ? new AgentNotFoundException(message)
                : new AgentNotFoundException(message, innerException);
        }
    }
}
