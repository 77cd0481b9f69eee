using System;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.NightlyJobs
{
    /// <summary>
    /// A check of a machine finished, started by the nightly jobs or on demand.
    /// </summary>
    public class NightlyJobAgentEventArgs : EventArgs
    {
        public NightlyJobAgentEventArgs(IProtectedAgent agent, bool isNightlyJob)
        {
            Agent = agent;
            IsNightlyJob = isNightlyJob;
        }

        public IProtectedAgent Agent { get; private set; }

        public bool IsNightlyJob { get; private set; }
    }
}
