using System.Configuration;

using Replay.Common.Contracts.Settings;

namespace Replay.Common.Implementation.Settings
{
    /// <summary>
    /// Reads the appSettings of the program's configuration file; a key that is not there reads as null.
    /// </summary>
    public class ApplicationConfigService : IApplicationConfigService
    {
        public string GetValueFromAppSettings(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
