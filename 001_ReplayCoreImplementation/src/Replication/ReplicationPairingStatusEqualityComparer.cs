/*
 * Compares two pairing statuses field by field, with host names ignoring case, other strings
 * ordinal, and Version and ReplicationLicenseInfo by their own Equals. The agent lists are reduced
 * to sorted text keys so their order doesn't matter, and errors count only by their message.
 * GetHashCode hashes a subset of the compared fields so equal statuses hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// Two pairing statuses are equal when a user would see no difference: the same state, reachability,
    /// contact data, error, license and the same machines in the same states. A change of any of them is
    /// announced; a status fetched again without change is not.
    /// </summary>
    public sealed class ReplicationPairingStatusEqualityComparer : IEqualityComparer<ReplicationPairingStatus>
    {
        /// <summary>
        /// The only instance; the constructor is private, so callers share this stateless comparer.
        /// </summary>
        public static readonly ReplicationPairingStatusEqualityComparer Instance = new ReplicationPairingStatusEqualityComparer();

        private ReplicationPairingStatusEqualityComparer()
        {
        }

        public bool Equals(ReplicationPairingStatus x, ReplicationPairingStatus y)
        {
            // The same reference, including both null, is equal; exactly one null is not.
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.State == y.State
                   && x.IsReachable == y.IsReachable
                   && x.WasRequested == y.WasRequested
                   && string.Equals(x.HostName, y.HostName, StringComparison.OrdinalIgnoreCase)
                   && Equals(x.Version, y.Version)
                   && string.Equals(x.CustomerId, y.CustomerId, StringComparison.Ordinal)
                   && string.Equals(x.EmailAddress, y.EmailAddress, StringComparison.Ordinal)
                   && string.Equals(x.Comments, y.Comments, StringComparison.Ordinal)
                   && string.Equals(ErrorText(x), ErrorText(y), StringComparison.Ordinal)
                   && Equals(x.ReplicationLicenseInfo, y.ReplicationLicenseInfo)
                   && AgentStates(x).SequenceEqual(AgentStates(y));
        }

        public int GetHashCode(ReplicationPairingStatus obj)
        {
            // Uses only State, IsReachable and an upper-cased HostName, all also compared by
            // Equals; a null HostName hashes like an empty one.
            return obj == null ? 0 : obj.State.GetHashCode() ^ obj.IsReachable.GetHashCode() ^ (obj.HostName ?? string.Empty).ToUpperInvariant().GetHashCode();
        }

        private static string ErrorText(ReplicationPairingStatus status)
        {
            // A status without ErrorDetails yields null, which equals only another null.
            return status.ErrorDetails == null ? null : status.ErrorDetails.Message;
        }

        private static IEnumerable<string> AgentStates(ReplicationPairingStatus status)
        {
            // Null Agents acts as an empty list, and null entries or entries without AgentInfo are
            // skipped. Each agent becomes Id:PairingState:PauseReplication:RemotePauseReplication
            // and the keys are sorted ordinally, so lists [A, B] and [B, A] compare equal, while a
            // duplicated agent still makes the lists differ.
            return (status.Agents ?? new List<RemoteCoreAgentInfoStatus>())
                .Where(agent => agent != null && agent.AgentInfo != null)
                .Select(agent => agent.AgentInfo.Id + ":" + agent.PairingState + ":" + agent.PauseReplication + ":" + agent.RemotePauseReplication)
                .OrderBy(text => text, StringComparer.Ordinal);
        }
    }
}
