/*
 * Checks that the ISO database keeps built-image entries in the configuration folder, so a second
 * manager on the same folder sees what the first added.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.BootCdBuilder;
using Replay.Core.Implementation.BootCdBuilder.IsoDatabaseManagement;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public sealed class IsoDatabaseManagerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-isodb-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void BuiltImagesAreKeptAcrossManagersAndDeletedById()
        {
            var first = new IsoDatabaseManager(new IsoDatabaseSerializer(new ConfigurationService(_folder)));
            var kept = first.AddNewIsoEntry("/iso/a.iso", "/iso/a.log", default(WindowsPeType));
            // Each added entry returns an id, which is later used to delete it.
            var deleted = first.AddNewIsoEntry("/iso/b.iso", "/iso/b.log", default(WindowsPeType));

            var second = new IsoDatabaseManager(new IsoDatabaseSerializer(new ConfigurationService(_folder)));
            second.DeleteIsoEntry(deleted);
            // Deleting an id that was never added is expected to complete without error.
            second.DeleteIsoEntry(Guid.NewGuid());

            var entry = Assert.Single(second.GetAllIsoEntries());
            Assert.Equal(kept, entry.Id);
            // Only the kept entry remains, with the log path it was added with.
            Assert.Equal("/iso/a.log", entry.LogFile);
        }
    }
}
