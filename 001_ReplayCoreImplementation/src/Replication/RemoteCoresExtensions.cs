using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// Look-ups over the core collections of the remote cores storage.
    /// </summary>
    public static class RemoteCoresExtensions
    {
        /// <summary>
        /// The master core whose client certificate has the given thumbprint, or null.
        /// </summary>
        public static IRemoteMasterCore FindByThumbprint(this IReadOnlyDictionary<Guid, IRemoteMasterCore> cores, string thumbprint)
        {
            if (cores == null || string.IsNullOrEmpty(thumbprint))
            {
                return null;
            }

            return cores.Values.FirstOrDefault(core => string.Equals(core.ClientCertificateThumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The master core whose current pairing request has the given id, or null.
        /// </summary>
        public static IRemoteMasterCore FindByRequestId(this IReadOnlyDictionary<Guid, IRemoteMasterCore> cores, Guid requestId)
        {
            if (cores == null)
            {
                return null;
            }

            return cores.Values.FirstOrDefault(core => core.RequestId == requestId);
        }

        /// <summary>
        /// The master core with the given display name (case ignored), or null.
        /// </summary>
        public static IRemoteMasterCore FindByName(this IReadOnlyDictionary<Guid, IRemoteMasterCore> cores, string name)
        {
            return cores == null ? null : cores.Values.FirstOrDefault(core => string.Equals(core.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The slave core with the given display name (case ignored), or null.
        /// </summary>
        public static IRemoteSlaveCore FindByName(this IReadOnlyDictionary<Guid, IRemoteSlaveCore> cores, string name)
        {
            return cores == null ? null : cores.Values.FirstOrDefault(core => string.Equals(core.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The replicated agents with the given id on every slave core.
        /// </summary>
        public static IEnumerable<IRemoteReplicatedSlaveAgent> GetAllReplicatedAgents(this IReadOnlyDictionary<Guid, IRemoteSlaveCore> cores, Guid agentId)
        {
            if (cores == null)
            {
                return Enumerable.Empty<IRemoteReplicatedSlaveAgent>();
            }

            return cores.Values
                .Select(core => core.FindReplicatedAgentById(agentId))
                .Where(agent => agent != null)
                .ToList();
        }
    }
}
