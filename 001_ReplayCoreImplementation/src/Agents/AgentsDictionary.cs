/*
 * Keeps the agents of one kind in a concurrent dictionary keyed by each agent's Id, and answers
 * lookups by id, host name, display name and host address. Lookups by id go straight to the
 * dictionary, while the Find methods scan a snapshot of the values and return the first match or
 * null. Add writes under the agent's id, so adding the same id twice leaves one entry, the later
 * one. The indexer and CheckExists turn a missing id into an AgentNotFoundException, while
 * TryGetValue and GetValueOrDefault report it without throwing.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Replay.Core.Contracts.Agents;

    /// <summary>
    /// Agents of one kind by id. Reads and writes may come from any thread; enumeration works on a
    /// moment's snapshot.
    /// </summary>
    public class AgentsDictionary<T> : IAgentsDictionary<T> where T : class, IAgent
    {
        /// <summary>
        /// Keyed by agent.Id as read in Add. No lock is taken anywhere in the class, so each call
        /// is only as atomic as the single dictionary operation it makes.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, T> _agents = new ConcurrentDictionary<Guid, T>();

        public int Count
        {
            get { return _agents.Count; }
        }

        /// <summary>
        /// Keys and Values of a ConcurrentDictionary are copies taken at the call, so later adds
        /// and removes do not show in a sequence already returned.
        /// </summary>
        public IEnumerable<Guid> Keys
        {
            get { return _agents.Keys; }
        }

        public IEnumerable<T> Values
        {
            get { return _agents.Values; }
        }

        /// <summary>
        /// An unknown id throws <see cref="AgentNotFoundException"/>.
        /// </summary>
        public T this[Guid key]
        {
            get
            {
                T agent;
                if (!_agents.TryGetValue(key, out agent))
                {
                    throw CreateNotFoundException(key);
                }

                return agent;
            }
        }

        public bool ContainsKey(Guid key)
        {
            return _agents.ContainsKey(key);
        }

        public bool TryGetValue(Guid key, out T value)
        {
            return _agents.TryGetValue(key, out value);
        }

        public T GetValueOrDefault(Guid agentId)
        {
            T agent;
            // T is a reference type, so an unknown id gives null here instead of an exception.
            return _agents.TryGetValue(agentId, out agent) ? agent : null;
        }

        /// <summary>
        /// The first agent whose host name (or the host of its address) equals the given one,
        /// ignoring case, and that passes the predicate when one is given.
        /// </summary>
        public T FindByHostName(string hostName, Func<T, bool> predicate = null)
        {
            if (string.IsNullOrEmpty(hostName))
            {
                return null;
            }

            // Null or empty names return null before any scan. The snapshot has no defined order,
            // so when several agents share a host name, which one comes back is not fixed.
            return _agents.Values.FirstOrDefault(agent => HasHostName(agent, hostName) && (predicate == null || predicate(agent)));
        }

        public T FindByDisplayName(string displayName)
        {
            if (string.IsNullOrEmpty(displayName))
            {
                return null;
            }

            return _agents.Values.FirstOrDefault(agent => string.Equals(agent.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));
        }

        public T FindByHostUri(Uri hostUri)
        {
            if (hostUri == null)
            {
                return null;
            }

            return _agents.Values.FirstOrDefault(agent => agent.Descriptor != null && agent.Descriptor.HostUri != null
                                                          && Uri.Compare(agent.Descriptor.HostUri, hostUri, UriComponents.AbsoluteUri,
                                                                         UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0);
        }

        public void CheckExists(Guid agentId)
        {
            if (!_agents.ContainsKey(agentId))
            {
                throw CreateNotFoundException(agentId);
            }
        }

        public void Add(T agent)
        {
            _agents[agent.Id] = agent;
        }

        public bool Remove(Guid agentId)
        {
            T removed;
            return _agents.TryRemove(agentId, out removed);
        }

        public void Clear()
        {
            _agents.Clear();
        }

        public IEnumerator<KeyValuePair<Guid, T>> GetEnumerator()
        {
            // ToArray copies the pairs first, so a caller may add or remove agents while it
            // iterates, and the enumerator neither sees the change nor breaks on it.
            return _agents.ToArray().AsEnumerable().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static bool HasHostName(T agent, string hostName)
        {
            var descriptor = agent.Descriptor;
            if (descriptor == null)
            {
                return false;
            }

            return string.Equals(descriptor.HostName, hostName, StringComparison.OrdinalIgnoreCase)
                   || (descriptor.HostUri != null && string.Equals(descriptor.HostUri.Host, hostName, StringComparison.OrdinalIgnoreCase));
        }

        private static AgentNotFoundException CreateNotFoundException(Guid agentId)
        {
            return new AgentNotFoundException(string.Format(CultureInfo.InvariantCulture, "The agent with id '{0}' was not found.", agentId));
        }
    }
}
