/*
 * Base class for a remote core whose identity and display name come from a
 * RemoteCoreConfiguration. The constructor subscribes its own handler to ConfigurationChanged, so
 * each OnConfigurationChanged call persists configuration through
 * ReplicationService.WriteConfiguration. ReplicationService and CoreMetadataService are assigned
 * from outside, and Version has a value only after Initialize runs. Dispose detaches the event.
 */
using System;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Utilities;

namespace Replay.Core.Implementation.Replication
{
    public abstract class RemoteCore : IRemoteCore, IDisposable
    {
        private readonly RemoteCoreConfiguration _remoteCoreConfiguration;
        /// <summary>
        /// Kept in a field so that Dispose can remove the same delegate the constructor added.
        /// </summary>
        private readonly EventHandler _configurationChangedEventHandler;
        private bool _disposed;

        public event EventHandler ConfigurationChanged;

        [ExternalDependency]
        public IReplicationServiceInternal ReplicationService { get; set; }

        [ExternalDependency]
        public ICoreMetadataService CoreMetadataService { get; set; }

        protected RemoteCore(RemoteCoreConfiguration remoteCoreConfiguration)
        {
            _remoteCoreConfiguration = remoteCoreConfiguration;

            _configurationChangedEventHandler = (sender, e) => WriteConfiguration();
            ConfigurationChanged += _configurationChangedEventHandler;
        }

        public virtual Guid Id
        {
            get { return _remoteCoreConfiguration.Id; }
        }

        /// <summary>
        /// Null until Initialize reads the current core's version from CoreMetadataService.
        /// </summary>
        public Version Version { get; private set; }

        public virtual string DisplayName
        {
            get { return _remoteCoreConfiguration.HostName; }
        }

        [InitializationMethod]
        public virtual void Initialize()
        {
            Version = CoreMetadataService.GetCurrentBasic().Version;
        }

        protected void OnConfigurationChanged()
        {
            // The event is raised with null event args, so handlers cannot rely on them.
            if (ConfigurationChanged != null)
                ConfigurationChanged(this, null);
        }

        public void WriteConfiguration()
        {
            ReplicationService.WriteConfiguration();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                // This clears every subscriber, not only the constructor's handler, and _disposed
                // makes repeat calls do nothing.
                if (ConfigurationChanged != null)
                {
                    ConfigurationChanged -= _configurationChangedEventHandler;
                    ConfigurationChanged = null;
                }

                _disposed = true;
            }
        }

        protected abstract void CoreAddedToReplicationEventHandler(object sender, RemoteCoreEventArgs remoteCoreEventArgs);
    }
}
