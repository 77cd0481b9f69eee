/*
 * Tests EncryptionKeyService with configuration under a temp folder per service name, so "source"
 * and "target" in one test behave as two Cores with separate key stores. The agents provider
 * returns an empty agents dictionary and the key name validator is real; the other dependencies
 * are fakes with nothing configured. Keys are created and loaded, and a repeated name is refused.
 * Keys exported to another service stay locked there until unlocked with the passphrase they were
 * created with.
 */
using System;
using System.Data;
using System.IO;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Encryption;
using Replay.Core.Tests.Jobs;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class EncryptionKeyServiceTests : IDisposable
    {
        /// <summary>
        /// One folder per test instance; Dispose deletes it together with every service store under
        /// it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p3-keys-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private EncryptionKeyService CreateService(string name)
        {
            var service = new EncryptionKeyService(
                new ConfigurationService(Path.Combine(_folder, name)),
                new InterfaceFake<IAgentsProvider>().On("get_AllKnownAgents", _ => new Replay.Core.Implementation.Agents.AgentsDictionary<IAgent>()).Object,
                new InterfaceFake<IAgentsServiceEventsProvider>().Object,
                new InterfaceFake<IRecoveryPointsProvider>().Object,
                new InterfaceFake<IWhiteLabelingService>().Object,
                new InterfaceFake<IEventGenerator>().Object,
                new ReplicatedKeyNamesValidator(),
                new InterfaceFake<IBackgroundJobsProvider>().Object);
            // Initialize runs before any key call.
            service.Initialize();
            return service;
        }

        [Fact]
        public void CreatedKeyIsKeptAndLoadsWithItsPassphrase()
        {
            var service = CreateService("core");

            var info = service.CreateKey("Key1", "secret passphrase", "first key");

            Assert.Equal("Key1", service.GetKeyInfo(info.Id).Name);
            var key = service.LoadKey(info.Id);
            // Loaded key material is 32 bytes long.
            Assert.Equal(32, key.KeyData.Length);
            Assert.Single(service.GetAllKeys());
        }

        [Fact]
        public void SecondKeyWithTheSameNameIsRefused()
        {
            var service = CreateService("core");
            service.CreateKey("Key1", "secret passphrase", null);

            // A repeated name is refused even with a different passphrase.
            Assert.Throws<DuplicateNameException>(() => service.CreateKey("Key1", "other passphrase", null));
        }

        [Fact]
        public void ExportedKeyImportsLockedOnAnotherCoreAndUnlocksWithItsPassphrase()
        {
            var source = CreateService("source");
            var target = CreateService("target");
            var info = source.CreateKey("Key1", "secret passphrase", null);

            var imported = target.ImportKey(source.ExportKey(info.Id), false);

            // Import keeps the key's id.
            Assert.Equal(info.Id, imported.Id);
            // An imported key cannot be loaded until it is unlocked.
            Assert.Throws<InvalidOperationException>(() => target.LoadKey(imported.Id));
            target.UnlockKey(imported.Id, "secret passphrase");
            // After unlocking, both services give the same key bytes.
            Assert.Equal(source.LoadKey(info.Id).KeyData, target.LoadKey(imported.Id).KeyData);
        }

        [Fact]
        public void WrongPassphraseDoesNotUnlockAnImportedKey()
        {
            var source = CreateService("source");
            var target = CreateService("target");
            var info = source.CreateKey("Key1", "secret passphrase", null);
            target.ImportKey(source.ExportKey(info.Id), false);

            // A wrong passphrase throws EncryptionKeyException and does not unlock the key.
            Assert.Throws<EncryptionKeyException>(() => target.UnlockKey(info.Id, "wrong passphrase"));
            Assert.Throws<InvalidOperationException>(() => target.LoadKey(info.Id));
        }
    }
}
