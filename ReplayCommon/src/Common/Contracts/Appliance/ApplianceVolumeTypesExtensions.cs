using System.Text.RegularExpressions;

namespace Replay.Common.Contracts.Appliance
{
    /// <summary>
    /// The readable name of a kind of appliance volume, as messages show it.
    /// </summary>
    public static class ApplianceVolumeTypesExtensions
    {
        public static string ToLocalizedString(this ApplianceVolumeTypes volumeType)
        {
            return Regex.Replace(volumeType.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        }
    }
}
