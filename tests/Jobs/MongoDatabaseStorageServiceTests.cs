/*
 * Builds a MongoDatabaseStorageService by hand over a ConfigurationService on a temp folder. One
 * MongoNamingSupply and one MongoServiceController are shared by the service, the controller and
 * the user accounts manager. The tests read the default configuration and try to write
 * configurations the service must refuse. Dispose disposes the service and deletes the folder.
 */
using System;
using System.IO;
using Replay.Core.Contracts.Storage;
using Replay.Core.Implementation.Storage;
using Replay.Core.Implementation.Storage.UserManagement;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class MongoDatabaseStorageServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-storage-" + Guid.NewGuid().ToString("N"));
        private readonly MongoDatabaseStorageService _service;

        public MongoDatabaseStorageServiceTests()
        {
            var configurationService = new ConfigurationService(_folder);
            var naming = new MongoNamingSupply();
            var controller = new MongoServiceController(configurationService, naming);
            _service = new MongoDatabaseStorageService(configurationService, controller, naming,
                new MongoUserAccountsManager(configurationService, naming, controller));
        }

        [Fact]
        public void DefaultConnectionUsesTheOwnServiceAndTheInternalClient()
        {
            // The default connection targets localhost, the local service port, the storage
            // database and the client user.
            var configuration = _service.GetDefaultConfiguration();

            Assert.Equal("localhost", configuration.ConnectionSettings.HostName);
            Assert.Equal(MongoServiceConfiguration.DefaultLocalPort, configuration.ConnectionSettings.Port);
            Assert.Equal(MongoNamingSupply.StorageDatabaseName, configuration.ConnectionSettings.DatabaseName);
            Assert.Equal(MongoNamingSupply.ClientUserName, configuration.ConnectionSettings.UserName);
            // The password is only checked to be non-empty; its value is not pinned.
            Assert.False(string.IsNullOrEmpty(configuration.ConnectionSettings.Password));
        }

        [Fact]
        public void ConfigurationWithoutRetentionPeriodIsRefused()
        {
            var configuration = _service.GetDefaultConfiguration();
            // A zero retention period is refused by WriteConfiguration with ArgumentException.
            configuration.RetentionPeriod = TimeSpan.Zero;

            Assert.Throws<ArgumentException>(() => _service.WriteConfiguration(configuration));
        }

        [Fact]
        public void DatabaseNameWithWhitespaceOrPortOutOfRangeIsRefused()
        {
            var configuration = _service.GetDefaultConfiguration();
            // Each case starts from a fresh default, so only one field is invalid when the write
            // is refused.
            configuration.ConnectionSettings.DatabaseName = "core storage";
            Assert.Throws<ArgumentException>(() => _service.WriteConfiguration(configuration));

            configuration = _service.GetDefaultConfiguration();
            // 70000 is above 65535, the highest TCP port.
            configuration.ConnectionSettings.Port = 70000;
            Assert.Throws<ArgumentException>(() => _service.WriteConfiguration(configuration));
        }

        [Fact]
        public void DisposedServiceRefusesWork()
        {
            // Disposed here and again in Dispose below, so this test also needs a second Dispose
            // call to pass without error.
            _service.Dispose();

            Assert.Throws<ObjectDisposedException>(() => _service.GetDefaultConfiguration());
        }

        public void Dispose()
        {
            _service.Dispose();
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }
    }
}
