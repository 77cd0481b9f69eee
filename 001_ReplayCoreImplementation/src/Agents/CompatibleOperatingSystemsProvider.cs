/*
 * Answers whether an agent type can run on a given operating system by looking the type up in a
 * static table of unsupported OS families; the table marks Linux as unsupported for the cluster,
 * cluster node and Hyper-V manager and cluster types.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Replay.Core.Contracts.Agents;
using Replay.Common.Contracts.Metadata.System;

using OSFamily = Replay.Common.Contracts.Metadata.System.OperatingSystemFamily;
using AgentType = Replay.Core.Contracts.Agents.AgentType;

namespace Replay.Core.Implementation.Agents
{
    public class CompatibleOperatingSystemsProvider : ICompatibleOperatingSystemsProvider
    {
        private static readonly IDictionary<AgentType, IEnumerable<OSFamily>> _unsupportedOperatingSystems =
            new Dictionary<AgentType, IEnumerable<OSFamily>>
            {
                { AgentType.ClusterAgent, Enumerable.Repeat(OSFamily.Linux, 1) },
                { AgentType.ClusterNodeAgent, Enumerable.Repeat(OSFamily.Linux, 1) },
                { AgentType.HyperVManagerAgent, Enumerable.Repeat(OSFamily.Linux, 1) },
                { AgentType.HyperVCluster2012R2, Enumerable.Repeat(OSFamily.Linux, 1) },
                { AgentType.HyperVClusterNode2012R2, Enumerable.Repeat(OSFamily.Linux, 1) },
            };

        public bool IsOperatingSystemSupported(AgentType agentType, string operatingSystem)
        {
            var operatingSystemFamilyType = OperatingSystemFamilyConverter.ToOperatingSystemFamilyType(operatingSystem);

            // An OS string the converter cannot classify is allowed rather than rejected.
            if (operatingSystemFamilyType == OSFamily.Unknown)
            {
                return true;
            }

            IEnumerable<OSFamily> unsupportedOperatingSystems;
            // Agent types absent from the table have no restrictions and return true, while
            // ClusterAgent with a string the converter maps to Linux returns false.
            if (!_unsupportedOperatingSystems.TryGetValue(agentType, out unsupportedOperatingSystems))
            {
                return true;
            }

            return !unsupportedOperatingSystems.Contains(operatingSystemFamilyType);
        }
    }
}
