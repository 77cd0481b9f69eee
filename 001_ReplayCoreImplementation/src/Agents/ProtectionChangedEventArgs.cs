/*
 * Carries a protected agent with its protection configuration from before and after a change; the
 * constructor sets all three values once, and afterwards they can only be read.
 */
using System;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.Agents
{
    public class ProtectionChangedEventArgs : EventArgs
    {
        public ProtectionChangedEventArgs(IProtectedAgent agent, AgentProtectionConfiguration oldConfig, AgentProtectionConfiguration newConfig)
        {
            Agent = agent;
            OldConfig = oldConfig;
            NewConfig = newConfig;
        }

        public IProtectedAgent Agent { get; private set; }

        public AgentProtectionConfiguration OldConfig { get; private set; }

        public AgentProtectionConfiguration NewConfig { get; private set; }
    }
}
