/*
 * Checks that CloudRegionsProvider, backed by a ConfigurationService in a per-test temporary
 * folder, fills in a default region list on its first Initialize. It also checks that a list
 * stored through WriteConfiguration is what the next provider reads back. Dispose deletes the
 * folder recursively, so no stored configuration carries over between tests.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Core.Implementation.Cloud;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class CloudRegionsProviderTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test class instance gets its
        /// own folder name; xUnit creates a new instance for each test.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "cloud-regions-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The folder may never have been created if a test fails early, and Directory.Delete
            // would throw on a missing path.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void FirstStartOffersTheKnownAzureAndRackspaceRegions()
        {
            var provider = new CloudRegionsProvider(new ConfigurationService(_folder));
            provider.Initialize();

            var azureSuffixes = provider.GetAzureRegions().Select(x => x.EndpointSuffix).ToList();
            // Assert.Equal compares the sequences element by element, so the default suffixes must
            // come back in exactly this order.
            Assert.Equal(new[] { "core.windows.net", "core.cloudapi.de", "core.chinacloudapi.cn", "core.usgovcloudapi.net" }, azureSuffixes);
            Assert.All(provider.GetAzureRegions(), region => Assert.False(string.IsNullOrEmpty(region.Name)));

            Assert.Equal(new[] { "ORD", "DFW", "IAD", "LON", "HKG", "SYD" }, provider.GetRackspaceRegions().Select(x => x.Code));
        }

        [Fact]
        public void StoredRegionsAreReadBackByTheNextStart()
        {
            var first = new CloudRegionsProvider(new ConfigurationService(_folder));
            first.Initialize();
            var configuration = first.ReadConfiguration();
            // Removing index 3 drops the fourth of the four default Azure regions, so reading 3 in
            // the second provider shows it loaded the stored list instead of the defaults.
            configuration.AzureRegions.RemoveAt(3);
            first.WriteConfiguration(configuration);

            var second = new CloudRegionsProvider(new ConfigurationService(_folder));
            second.Initialize();

            Assert.Equal(3, second.GetAzureRegions().Count);
        }
    }
}
