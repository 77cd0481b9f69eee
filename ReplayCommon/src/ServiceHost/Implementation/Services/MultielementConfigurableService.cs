/*
 * Keeps a service's configuration as a set of entries, each stored under its Guid Id as one
 * setting in a child namespace of the configuration service. A single lock object guards every
 * read and write of the stored entries. AddOrUpdateEntry and DeleteEntry change the store under
 * that lock, then run the subclass's set-up hook and one notification hook outside it. Initialize
 * runs the set-up hook for every stored entry. Backups save and restore entries by Id, with each
 * restore going through AddOrUpdateEntry. WriteLock lets a subclass hold the same lock across
 * several steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.ServiceHost.Implementation.Services
{
    /// <summary>
    /// A service with many configuration entries, each kept by its Id as a setting of the
    /// service's own configuration namespace.
    /// </summary>
    public abstract class MultielementConfigurableService<T> : BaseService, IBackupableService
        where T : class
    {
        /// <summary>
        /// Looked up once per entry type and shared by every instance for that type.
        /// </summary>
        private static readonly PropertyInfo IdProperty = typeof(T).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance);

        private readonly object _sync = new object();
        private readonly IConfigurationService _entriesConfigurationService;

        protected MultielementConfigurableService(IConfigurationService configurationService, string configurationName)
        {
            // Checked when the service is built, so an entry type without a public Guid Id fails
            // at construction rather than at the first store.
            if (IdProperty == null || IdProperty.PropertyType != typeof(Guid))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "The entries of '{0}' need a public Guid property Id.", typeof(T).FullName));
            }

            ConfigurationService = configurationService;
            // Entries live in this child namespace, each named by the string form of its Id.
            _entriesConfigurationService = configurationService.OpenChildNamespace(configurationName);
        }

        protected IConfigurationService ConfigurationService { get; private set; }

        /// <summary>
        /// Sets up every stored entry as if it were just written.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            // The entries are read as a finished list first, so the set-up hook runs without the
            // lock held.
            foreach (var entry in GetAllEntryConfigurations())
            {
                OnEntryConfigurationSet(entry);
            }
        }

        public virtual void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            foreach (var entry in GetAllEntryConfigurations())
            {
                // Each entry is backed up under its Id string.
                servicesConfigurationBackupContainer.WriteObject(entry, GetId(entry).ToString());
            }
        }

        public virtual void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            foreach (var name in servicesConfigurationBackupContainer.GetDataEntries())
            {
                // A restore adds or updates entries; stored entries missing from the backup stay,
                // and each restored entry is checked, set up and announced.
                AddOrUpdateEntry(servicesConfigurationBackupContainer.ReadObject<T>(name));
            }
        }

        protected IEnumerable<T> GetAllEntryConfigurations()
        {
            lock (_sync)
            {
                using (var reader = _entriesConfigurationService.GetReader())
                {
                    // ToList reads everything before the reader is disposed and the lock released;
                    // a lazy query would read only after both.
                    return reader.ReadAllSettings<T>().Values.ToList();
                }
            }
        }

        /// <summary>
        /// The entry of the Id; throws <see cref="KeyNotFoundException"/> where there is none.
        /// </summary>
        protected T GetEntryConfiguration(Guid id)
        {
            lock (_sync)
            {
                return ReadEntry(id);
            }
        }

        /// <summary>
        /// Whether an entry of the Id is stored.
        /// </summary>
        protected bool ContainsEntry(Guid id)
        {
            lock (_sync)
            {
                T configuration;
                // Only whether the setting could be read counts; the value itself is discarded.
                return _entriesConfigurationService.TryReadSingleSetting(id.ToString(), out configuration);
            }
        }

        /// <summary>
        /// Holds the entries' lock until disposed, so that several reads and writes of this thread run as one.
        /// </summary>
        protected IDisposable WriteLock()
        {
            // Monitor locks are reentrant, so this thread can still call the other locking methods
            // while holding this one; the returned object must be disposed on the same thread to
            // release it.
            Monitor.Enter(_sync);
            return new EntriesLock(_sync);
        }

        private sealed class EntriesLock : IDisposable
        {
            private object _sync;

            public EntriesLock(object sync)
            {
                _sync = sync;
            }

            public void Dispose()
            {
                // The exchange means the lock is exited only once: a second Dispose finds null and
                // does nothing.
                var sync = Interlocked.Exchange(ref _sync, null);
                if (sync != null)
                {
                    Monitor.Exit(sync);
                }
            }
        }

        private T ReadEntry(Guid id)
        {
            T configuration;
            if (!_entriesConfigurationService.TryReadSingleSetting(id.ToString(), out configuration))
            {
                throw new KeyNotFoundException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "There is no entry '{0}'.", id));
            }

            return configuration;
        }

        /// <summary>
        /// Checks and stores the entry, then sets it up and tells of the addition or the change.
        /// </summary>
        public void AddOrUpdateEntry(T configuration)
        {
            // Checked before taking the lock, so an invalid entry changes nothing.
            CheckEntryConfiguration(configuration);

            T oldConfiguration;
            lock (_sync)
            {
                var name = GetId(configuration).ToString();
                // The old value is read and the new one written under one lock, so no other write
                // slips between them; a null old value is treated below as an addition.
                oldConfiguration = _entriesConfigurationService.ReadSingleSettingOrDefault<T>(name);
                _entriesConfigurationService.WriteSingleSetting(name, configuration);
            }

            // Set-up and notification run outside the lock; set-up comes first, so listeners hear
            // about an entry that is already set up.
            OnEntryConfigurationSet(configuration);
            if (oldConfiguration == null)
            {
                NotifyEntryAdded(configuration);
            }
            else
            {
                NotifyEntryChanged(new ConfigurationChange<T>(oldConfiguration, configuration));
            }
        }

        public void DeleteEntry(Guid id)
        {
            T oldConfiguration;
            lock (_sync)
            {
                // ReadEntry throws KeyNotFoundException for an unknown Id, so nothing is deleted
                // or announced.
                oldConfiguration = ReadEntry(id);
                _entriesConfigurationService.DeleteSingleSetting(id.ToString());
            }

            OnEntryConfigurationDeleted(oldConfiguration);
            NotifyEntryDeleted(oldConfiguration);
        }

        /// <summary>
        /// Throws <see cref="InvalidConfigurationException"/> for an entry the service can't take.
        /// </summary>
        protected virtual void CheckEntryConfiguration(T configuration)
        {
        }

        protected virtual void OnEntryConfigurationSet(T configuration)
        {
        }

        protected virtual void OnEntryConfigurationDeleted(T configuration)
        {
        }

        protected virtual void NotifyEntryAdded(T newValue)
        {
        }

        protected virtual void NotifyEntryChanged(ConfigurationChange<T> change)
        {
        }

        protected virtual void NotifyEntryDeleted(T oldValue)
        {
        }

        private static Guid GetId(T configuration)
        {
            // Unboxes the Id's value; the constructor already made sure the property is a Guid.
            return (Guid)IdProperty.GetValue(configuration, null);
        }
    }
}
