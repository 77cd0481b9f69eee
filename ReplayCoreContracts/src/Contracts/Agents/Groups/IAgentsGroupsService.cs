using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Agents.Groups
{
    public interface IAgentsGroupsService
    {
    }
}
