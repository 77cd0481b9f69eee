using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Transfer;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Agents
{
    public interface ICompatibleOperatingSystemsProvider
    {
        bool IsOperatingSystemSupported(AgentType agentType, string operatingSystem);
    }
}
