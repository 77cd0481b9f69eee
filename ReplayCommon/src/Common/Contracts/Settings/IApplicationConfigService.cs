namespace Replay.Common.Contracts.Settings
{
    /// <summary>
    /// Reads the program's application settings.
    /// </summary>
    public interface IApplicationConfigService
    {
        /// <summary>
        /// The value of the key in the appSettings section, or null when it is absent.
        /// </summary>
        string GetValueFromAppSettings(string key);
    }
}
