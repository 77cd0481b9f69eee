using System;

namespace Replay.ServiceHost.Contracts.Services
{
    /// <summary>
    /// A service whose settings are kept by the configuration service, whatever their type.
    /// </summary>
    public interface IConfigurableService
    {
        /// <summary>
        /// The type of the service's configuration (has a public parameterless constructor).
        /// </summary>
        Type ConfigurationType { get; }
    }

    public interface IConfigurableService<T> : IConfigurableService
    {
        T ReadConfiguration();

        void WriteConfiguration(T configuration);
    }
}
