/*
 * Checks the cap that LimitedEncryptionKeyService puts on encryption keys. The service is built
 * over a configuration service in a fresh temporary folder, with fakes for the agents, recovery
 * points and other dependencies. The edition's VersionLimitations, returned by the fake limitation
 * manager, decide whether keys are counted and how many may exist. With the cap on, creating a key
 * past it throws ApplianceRestrictionException and leaves the stored keys unchanged; with the cap
 * off, the count is ignored.
 */
using System;
using System.IO;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Encryption;
using Replay.Core.Tests.Jobs;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class LimitedEncryptionKeyServiceTests : IDisposable
    {
        /// <summary>
        /// A random suffix gives each test instance its own folder, which Dispose removes after
        /// each test.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p3-limited-keys-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                // Deletes recursively, so any files written under the folder are removed as well.
                Directory.Delete(_folder, true);
            }
        }

        private LimitedEncryptionKeyService CreateService(bool limited, uint allowedKeys)
        {
            var limitations = new VersionLimitations { ProductAlias = "appliance" };
            limitations.EncryptionKeyLimitations.Enabled = limited;
            limitations.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys = allowedKeys;
            var service = new LimitedEncryptionKeyService(
                new ConfigurationService(_folder),
                new InterfaceFake<IAgentsProvider>().On("get_AllKnownAgents", _ => new Replay.Core.Implementation.Agents.AgentsDictionary<IAgent>()).Object,
                new InterfaceFake<IAgentsServiceEventsProvider>().Object,
                new InterfaceFake<IRecoveryPointsProvider>().Object,
                new InterfaceFake<IWhiteLabelingService>().Object,
                new InterfaceFake<IEventGenerator>().Object,
                new ReplicatedKeyNamesValidator(),
                new InterfaceFake<IBackgroundJobsProvider>().Object,
                new InterfaceFake<IVersionLimitationManager>().On("get_VersionLimitation", _ => limitations).Object);
            // Initialize runs before any key is created, so each test gets a ready service.
            service.Initialize();
            return service;
        }

        [Fact]
        public void KeysBeyondTheEditionLimitAreRefused()
        {
            var service = CreateService(true, 1);
            // One key fills a cap of one, so the next call must throw.
            service.CreateKey("Key1", "secret passphrase", null);

            Assert.Throws<ApplianceRestrictionException>(() => service.CreateKey("Key2", "secret passphrase", null));
            Assert.Single(service.GetAllKeys());
        }

        [Fact]
        public void EditionWithoutKeysRefusesTheFirstOne()
        {
            var service = CreateService(true, 0);

            Assert.Throws<ApplianceRestrictionException>(() => service.CreateKey("Key1", "secret passphrase", null));

            // Nothing is stored when the only creation attempt is refused.
            Assert.Empty(service.GetAllKeys());
        }

        [Fact]
        public void WithoutLimitationKeysAreNotCounted()
        {
            // The limitation is off and zero keys are allowed; if the count were applied, even the
            // first key would be refused.
            var service = CreateService(false, 0);

            service.CreateKey("Key1", "secret passphrase", null);
            service.CreateKey("Key2", "secret passphrase", null);

            Assert.Equal(2, service.GetAllKeys().Count);
        }
    }
}
