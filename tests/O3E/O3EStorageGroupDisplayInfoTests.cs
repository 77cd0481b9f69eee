/*
 * Checks two conversions. Storage-group savings given as whole percentages come out as fractions
 * for display, while name, throughputs and cleaner status pass through unchanged. A database
 * client configuration gets the repository and device names appended to its path, and the same
 * object is handed back.
 */
using System.Linq;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Core.Contracts.O3E;
using Replay.Core.Implementation.O3E.MetadataCaching;
using Replay.Core.Implementation.O3E.ServerManagement;
using DatabaseClient.Contracts.DatabaseClient;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    public class O3EStorageGroupDisplayInfoTests
    {
        [Fact]
        public void SavingsInPercentBecomeFractions()
        {
            // Savings of 35 and 50 are whole percentages, so the display values are expected to be
            // 0.35 and 0.5.
            var groups = new O3ERepositoryStorageGroupInfoCollection(new[]
            {
                new O3EStorageGroupInfo { Name = "g", CompressionSavings = 35, DedupeSavings = 50, ReadThroughput = 7, WriteThroughput = 9, CleanerStatus = "idle" }
            });

            var display = groups.ToDisplayInfo().Single();

            Assert.Equal("g", display.Name);
            // The third argument compares the doubles to six decimal places, so a tiny rounding
            // error in the division still passes.
            Assert.Equal(0.35, display.Compression, 6);
            Assert.Equal(0.5, display.Deduplication, 6);
            Assert.Equal(7UL, display.ReadThroughput);
            Assert.Equal(9UL, display.WriteThroughput);
            Assert.Equal("idle", display.CleanerStatus);
        }

        [Fact]
        public void TheMetadataCacheOfADeviceLivesUnderItsRepository()
        {
            var configuration = new ClientConfiguration { DatabasePath = System.IO.Path.Combine("cache") };

            // The path grows as base, then repository, then device, each joined with the
            // platform's separator.
            var adjusted = new DatabaseClientConfigurationAdjuster("repo", "dev").AdjustConfiguration(configuration);

            Assert.Equal(System.IO.Path.Combine("cache", "repo", "dev"), adjusted.DatabasePath);
            // The adjuster changes the configuration it is given and returns that same instance,
            // so callers that keep the original see the new path too.
            Assert.Same(configuration, adjusted);
        }

        /// <summary>
        /// The smallest configuration the adjuster accepts: a single settable path.
        /// </summary>
        private sealed class ClientConfiguration : IClientConfiguration
        {
            public string DatabasePath { get; set; }
        }
    }
}
