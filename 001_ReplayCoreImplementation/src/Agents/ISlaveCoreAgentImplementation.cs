/*
 * Extends the slave core agent contract with cluster membership, machine flags, metadata
 * retrieval, replicated agent data reading and data file deletion.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Serialization;

namespace Replay.Core.Implementation.Agents
{
    using Replay.Common.Contracts.Metadata;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Replication;

    public interface ISlaveCoreAgentImplementation : ISlaveCoreAgent
    {
        /// <summary>
        /// Cluster identity and parent links are read-only here; no setters are declared, so
        /// implementations own these values.
        /// </summary>
        bool IsCluster { get; }
        Guid ParentClusterId { get; }
        Guid ParentAgentId { get; }
        MachineFlags MachineFlags { get; }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This method creates and returns a copy of the metadata; semantically it fits better as a method")]
        AgentMetadata GetMetadata();

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This method creates and returns a copy of the metadata; semantically it fits better as a method")]
        AgentSummaryMetadata GetSummaryMetadata();

        /// <summary>
        /// Replicated agent data is read through its own method rather than through the metadata
        /// getters above.
        /// </summary>
        RemoteReplicatedAgentData ReadReplicatedAgentData();

        void DeleteAgentDataFile();
    }
}
