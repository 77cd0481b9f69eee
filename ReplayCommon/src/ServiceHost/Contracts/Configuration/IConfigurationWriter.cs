using System;

namespace Replay.ServiceHost.Contracts.Configuration
{
    public interface IConfigurationWriter : IDisposable
    {
        void WriteSetting<T>(string name, T value);

        void DeleteSetting(string name);

        /// <summary>
        /// Stores the changes; a writer disposed without committing stores nothing.
        /// </summary>
        void CommitChanges();
    }
}
