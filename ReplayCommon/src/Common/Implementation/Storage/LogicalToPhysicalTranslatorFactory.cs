/*
 * Creates a translator per call from the disks, extents and cluster size passed in; null extents
 * throw ArgumentNullException there, and null disks count as none.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage
{
    /// <summary>
    /// Creates translators for the volumes of one agent's metadata.
    /// </summary>
    public class LogicalToPhysicalTranslatorFactory : ILogicalToPhysicalTranslatorFactory
    {
        private readonly AgentMetadata _agentMetadata;

        public LogicalToPhysicalTranslatorFactory(AgentMetadata agentMetadata)
        {
            _agentMetadata = agentMetadata;
        }

        public ILogicalToPhysicalTranslator Create(Volume volume, IEnumerable<IDiskMetadata> disks, IList<LogicalToPhysicalMapping> mappings, uint clusterSize)
        {
            return new LogicalToPhysicalTranslator(disks, mappings, clusterSize);
        }
    }
}
