using System;
using System.Collections.Generic;

namespace Replay.ServiceHost.Contracts.Configuration
{
    /// <summary>
    /// A backup of the services' configuration: one container per service, each holding the
    /// service's configuration and named data entries.
    /// </summary>
    public interface IServicesConfigurationBackupContainer : IDisposable
    {
        string BackupVersion { get; set; }

        DateTime BackupTimestamp { get; set; }

        /// <summary>
        /// The container of the service of the given type (or of the type its
        /// BackupConfigurationNameAttribute names).
        /// </summary>
        IServicesConfigurationBackupContainer GetContainerForService(Type serviceType);

        void WriteConfiguration<T>(T configuration);

        /// <summary>
        /// The configuration written, or null where there is none.
        /// </summary>
        T ReadConfiguration<T>();

        void WriteObject<T>(T value, string name);

        T ReadObject<T>(string name);

        /// <summary>
        /// The names of the data entries written with <see cref="WriteObject{T}"/>.
        /// </summary>
        IEnumerable<string> GetDataEntries();

        /// <summary>
        /// Stores what was written in the location the container was created for.
        /// </summary>
        void Commit();

        /// <summary>
        /// Stores a copy of the whole backup in another location.
        /// </summary>
        void WriteTo(ConfigurationBackupLocation location);
    }
}
