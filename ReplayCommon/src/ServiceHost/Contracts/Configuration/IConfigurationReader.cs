using System;
using System.Collections.Generic;

namespace Replay.ServiceHost.Contracts.Configuration
{
    public interface IConfigurationReader : IDisposable
    {
        T ReadSetting<T>(string name);

        bool TryReadSetting<T>(string name, out T value);

        /// <summary>
        /// Every setting of the namespace, by name.
        /// </summary>
        IDictionary<string, T> ReadAllSettings<T>();
    }
}
