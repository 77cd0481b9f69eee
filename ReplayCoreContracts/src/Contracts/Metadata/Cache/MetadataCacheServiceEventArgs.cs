using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Metadata.Cache
{
    public class MetadataCacheServiceEventArgs : EventArgs
    {
        public IProtectedAgent Agent { get; set; }

        public AgentMetadata AgentMetadata { get; set; }
    }
}
