using System.Text.RegularExpressions;

namespace Replay.Core.Contracts.Appliance.Health
{
    /// <summary>
    /// The readable name of a health status, as events and messages show it.
    /// </summary>
    public static class HealthStatusExtensions
    {
        public static string ToLocalizedString(this HealthStatus status)
        {
            return Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        }
    }
}
