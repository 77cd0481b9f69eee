namespace Replay.Core.Implementation.Agents
{
    using System;

    /// <summary>
    /// <para>PURPOSE: To select an agent display name by agent id.</para>
    /// </summary>
    public interface IAgentNameSelector
    {
        string SelectAgentDisplayName(Guid agentId);
    }
}
