/*
 * One object serves as both the subscription side and the raising side of the agent events. The
 * methods for added and converted agents wrap the agent in new AgentEventArgs, while the deleting,
 * deleted and loaded ones pass on the arguments the caller built. Every raise goes through Raise,
 * which calls each subscribed handler in turn on the calling thread.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;
    using Replay.Core.Contracts.Agents;
    using Replay.Logging;

    /// <summary>
    /// The agent events of the Core: services subscribe through
    /// <see cref="IAgentsServiceEventsProvider"/>, the agents services raise them through
    /// <see cref="IAgentsServiceEventsRaiser"/>. A failing handler is logged and does not keep
    /// the others from running.
    /// </summary>
    public class AgentsServiceEvents : IAgentsServiceEventsProvider, IAgentsServiceEventsRaiser
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public event EventHandler<AgentEventArgs> AgentAdded;

        public event EventHandler<AgentEventArgs> AgentConverted;

        public event EventHandler<AgentEventArgs> AgentDeleting;

        public event EventHandler<AgentEventArgs> AgentDeleted;

        public event EventHandler<AgentEventArgs> AgentLoaded;

        public void OnAgentAdded(IAgent agent)
        {
            Raise(AgentAdded, new AgentEventArgs(agent), "AgentAdded");
        }

        public void OnAgentConverted(IAgent agent)
        {
            Raise(AgentConverted, new AgentEventArgs(agent), "AgentConverted");
        }

        public void OnAgentDeleting(AgentEventArgs args)
        {
            Raise(AgentDeleting, args, "AgentDeleting");
        }

        public void OnAgentDeleted(AgentEventArgs args)
        {
            Raise(AgentDeleted, args, "AgentDeleted");
        }

        public void OnAgentLoaded(AgentEventArgs args)
        {
            Raise(AgentLoaded, args, "AgentLoaded");
        }

        private void Raise(EventHandler<AgentEventArgs> handlers, AgentEventArgs args, string eventName)
        {
            // The event field is read once into this parameter at the call, so handlers added or
            // removed while this raise runs do not change who is called this time; with no
            // subscriber there is nothing to do.
            if (handlers == null)
            {
                return;
            }

            // Handlers run one by one in subscription order. Catching around each call lets a
            // throwing handler be logged while the ones after it still run, and no exception,
            // cancellation included, leaves Raise.
            foreach (EventHandler<AgentEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception exception)
                {
                    Logger.ErrorException(exception, "A handler of {0} failed for agent '{1}'", eventName,
                        args.Agent == null ? string.Empty : args.Agent.DisplayName);
                }
            }
        }
    }
}
