/*
 * Linux variant of the agent metadata contract; it adds no members, only its own contract name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "agentMetadataLinux", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentMetadataLinux : AgentMetadata
    {
    }
}
