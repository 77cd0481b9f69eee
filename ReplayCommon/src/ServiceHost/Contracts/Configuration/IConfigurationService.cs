using System.Collections.Generic;

namespace Replay.ServiceHost.Contracts.Configuration
{
    /// <summary>
    /// A namespace of named settings, each an object kept in the program's data folder; namespaces nest.
    /// </summary>
    public interface IConfigurationService
    {
        /// <summary>
        /// The namespace of the given name below this one.
        /// </summary>
        IConfigurationService OpenChildNamespace(string name);

        /// <summary>
        /// Reads a setting; where it is missing, a new (empty) one, or null for a type that can't be made empty.
        /// </summary>
        T ReadSingleSetting<T>(string name);

        bool TryReadSingleSetting<T>(string name, out T value);

        T ReadSingleSettingOrDefault<T>(string name);

        /// <summary>
        /// Reads a setting; where it is missing, the value that the given function makes.
        /// </summary>
        T ReadSingleSettingOrDefault<T>(string name, System.Func<T> defaultValueFactory);

        void WriteSingleSetting<T>(string name, T value);

        void DeleteSingleSetting(string name);

        /// <summary>
        /// The names of the settings of this namespace.
        /// </summary>
        IEnumerable<string> GetSubkeyNames();

        IConfigurationReader GetReader();

        /// <summary>
        /// A writer whose changes are stored together when it commits them.
        /// </summary>
        IConfigurationWriter GetWriter();
    }
}
