/*
 * Hands out the validator of a configuration backup location: each call builds a new
 * ConfigurationBackupPathValidator for the given location, which only checks anything when its
 * Validate is called.
 */
using Replay.Core.Contracts.Validation;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.CoreConfigurationBackupRestore
{
    /// <summary>
    /// Builds the checks of a configuration backup location.
    /// </summary>
    public class CoreConfigurationValidationFactory : ICoreConfigurationValidationFactory
    {
        public ValidatorBase CreateConfigurationBackupPathValidator(ConfigurationBackupLocation configurationBackupLocation)
        {
            return new ConfigurationBackupPathValidator(configurationBackupLocation);
        }
    }
}
