/*
 * Declares the contract for backing up and restoring service configuration data. It has
 * asynchronous start operations that take backup locations or restore settings, and synchronous
 * validation and existence checks on paths.
 */
using System.Threading.Tasks;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.CoreConfigurationBackupRestore
{
    public interface ICoreBackupRestoreService
    {
        /// <summary>
        /// Because of the params array, callers can pass any number of backup locations in one
        /// call, including none.
        /// </summary>
        Task StartBackupServicesData(params ConfigurationBackupLocation[] configurationBackupLocations);
        Task StartRestoreServicesDataWithRestart(CoreRestoreSettings coreRestoreSettings);
        Task StartRestoreServicesData(CoreRestoreSettings coreRestoreSettings);
        void ValidateBackupPath(ConfigurationBackupLocation configurationBackupLocation);
        void ValidateCoreConfigurationLocation(string coreConfigurationLocation);
        void ValidateCoreConfigurationVersion(string coreConfigurationLocation);
        bool CoreConfigurationExists(string path);
    }
}
