using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// The names and addresses under which one machine is known: its host name, fully qualified
    /// domain name and IP addresses.
    /// </summary>
    public class NetworkInfo
    {
        private readonly HashSet<string> _names;

        public NetworkInfo(IEnumerable<string> names)
        {
            _names = new HashSet<string>(
                (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether any of the given names or addresses is one of this machine's. A name also
        /// matches the first label of a fully qualified name ("host" and "host.domain.local").
        /// </summary>
        public bool Any(params string[] namesOrAddresses)
        {
            if (namesOrAddresses == null)
            {
                return false;
            }

            foreach (var name in namesOrAddresses.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()))
            {
                if (_names.Contains(name))
                {
                    return true;
                }

                var shortName = name.Split('.')[0];
                if (_names.Any(n => string.Equals(n.Split('.')[0], shortName, StringComparison.OrdinalIgnoreCase) && !IsIpAddress(n) && !IsIpAddress(name)))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsIpAddress(string value)
        {
            System.Net.IPAddress address;
            return System.Net.IPAddress.TryParse(value, out address);
        }
    }
}
