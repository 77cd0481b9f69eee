using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email;

namespace Replay.Core.Implementation.Events.Notificators
{
    /// <summary>
    /// Two e-mail notification options are the same when both are on or both off and they send to the same
    /// To, CC and BCC addresses (compared without regard to case or order), so that one alert is not mailed
    /// twice to the same recipients.
    /// </summary>
    public class EmailNotificationOptionsEqualityComparer : IEqualityComparer<EmailAlertNotificationOptions>
    {
        public bool Equals(EmailAlertNotificationOptions x, EmailAlertNotificationOptions y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.Enabled == y.Enabled
                   && SameAddresses(x.To, y.To)
                   && SameAddresses(x.CC, y.CC)
                   && SameAddresses(x.BCC, y.BCC);
        }

        public int GetHashCode(EmailAlertNotificationOptions obj)
        {
            if (obj == null)
            {
                return 0;
            }

            var hash = obj.Enabled ? 1 : 0;
            foreach (var address in Normalize(obj.To).Concat(Normalize(obj.CC)).Concat(Normalize(obj.BCC)))
            {
                hash = unchecked(hash * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(address));
            }

            return hash;
        }

        private static bool SameAddresses(IEnumerable<EmailAddress> first, IEnumerable<EmailAddress> second)
        {
            return Normalize(first).SequenceEqual(Normalize(second), StringComparer.OrdinalIgnoreCase);
        }

        private static IEnumerable<string> Normalize(IEnumerable<EmailAddress> addresses)
        {
            return (addresses ?? Enumerable.Empty<EmailAddress>())
                .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Address))
                .Select(a => a.Address.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(a => a, StringComparer.OrdinalIgnoreCase);
        }
    }
}
