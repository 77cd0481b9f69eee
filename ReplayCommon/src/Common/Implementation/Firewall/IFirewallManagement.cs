using System.Collections.Generic;

namespace Replay.Common.Implementation.Firewall
{
    /// <summary>
    /// The Windows firewall rules of this machine, as the direct O3E volume image sender needs them open for its
    /// proxy ports while it sends.
    /// </summary>
    public interface IFirewallManagement
    {
        /// <summary>
        /// Allows incoming TCP connections on the ports under one rule name (a rule of that name is replaced).
        /// </summary>
        void OpenPorts(string ruleName, IEnumerable<uint> ports);

        /// <summary>
        /// Removes the rule opened under the name; nothing happens when there is none.
        /// </summary>
        void ClosePorts(string ruleName);
    }
}
