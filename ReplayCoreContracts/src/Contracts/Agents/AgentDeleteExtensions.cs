namespace Replay.Core.Contracts.Agents
{
    /// <summary>
    /// The short form of <see cref="IAgent.Delete(bool, bool)"/> that the Hyper-V agents service uses to take
    /// agents it has just added (or an SMB server node it added on its own) out of protection again.
    /// </summary>
    public static class AgentDeleteExtensions
    {
        /// <summary>
        /// Removes the agent from protection, keeps its recovery points and does not keep tracking changes.
        /// </summary>
        public static void Delete(this IAgent agent)
        {
            agent.Delete(false, false);
        }
    }
}
