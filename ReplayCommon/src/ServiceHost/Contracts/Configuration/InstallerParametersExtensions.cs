namespace Replay.ServiceHost.Contracts.Configuration
{
    /// <summary>
    /// The parameters the installer leaves for the services (in the "InstallerParameters" namespace of
    /// the configuration). A service applies one once: reading it with GetInstallerParameter records
    /// the value applied (in "UsedInstallerParameters"), and it counts as unused again only when the
    /// installer leaves another value.
    /// </summary>
    public static class InstallerParametersExtensions
    {
        private const string InstallerParametersNamespace = "InstallerParameters";

        private const string UsedInstallerParametersNamespace = "UsedInstallerParameters";

        public static bool IsExistingInstallerParameter(this IConfigurationService configurationService, string name)
        {
            return System.Linq.Enumerable.Contains(configurationService.OpenChildNamespace(InstallerParametersNamespace).GetSubkeyNames(), name);
        }

        public static bool IsUnusedInstallerParameter<T>(this IConfigurationService configurationService, string name, T defaultValue)
        {
            T value = ReadInstallerParameter(configurationService, name, defaultValue);
            T usedValue;
            if (!configurationService.OpenChildNamespace(UsedInstallerParametersNamespace).TryReadSingleSetting(name, out usedValue))
            {
                return true;
            }

            return !Equals(value, usedValue);
        }

        public static T GetInstallerParameter<T>(this IConfigurationService configurationService, string name, T defaultValue)
        {
            T value = ReadInstallerParameter(configurationService, name, defaultValue);
            configurationService.OpenChildNamespace(UsedInstallerParametersNamespace).WriteSingleSetting(name, value);
            return value;
        }

        private static T ReadInstallerParameter<T>(IConfigurationService configurationService, string name, T defaultValue)
        {
            T value;
            return configurationService.OpenChildNamespace(InstallerParametersNamespace).TryReadSingleSetting(name, out value) ? value : defaultValue;
        }
    }
}
