/*
 * Declares a factory that produces a ValidatorBase configured for one configuration backup
 * location.
 */
using Replay.Core.Contracts.Validation;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.CoreConfigurationBackupRestore
{
    public interface ICoreConfigurationValidationFactory
    {
        ValidatorBase CreateConfigurationBackupPathValidator(ConfigurationBackupLocation configurationBackupLocation);
    }
}
