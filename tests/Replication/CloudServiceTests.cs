/*
 * Tests CloudService over a ConfigurationService kept in a per-instance temp folder. The account
 * tests add Azure accounts made by AzureAccount and check trimming, case-insensitive name and
 * storage-account clashes, lookup after deletion, that the key is not returned and that an event
 * is generated. The seeding tests give the service a provider factory whose Create returns a
 * recording provider and count its Dispose calls; the last test does the same with the EC2 server
 * factory.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Amazon;
using Replay.Common.Contracts.Cloud.Amazon.Seeding;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Virtualization.EC2;
using Replay.Common.Implementation.Virtualization.EC2Api;
using Replay.Core.Contracts.AmazonSeeding;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Events;
using Replay.Core.Implementation.Cloud;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    /// <summary>
    /// xUnit makes a new instance per test and disposes it afterwards, so each test gets its own
    /// configuration folder, deleted with its contents.
    /// </summary>
    public class CloudServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "cloud-service-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void AnAddedAccountIsKeptAndAnnounced()
        {
            var events = new Fake<IEventGenerator>();
            var service = CreateService(events);

            var id = service.AddConfigurationAccount(AzureAccount("  Backups  ", "store1"));
            // A new CloudService over a new ConfigurationService on the same folder must find the
            // account, so it is read back from what the first service stored; the name comes back
            // trimmed.
            var account = CreateService(new Fake<IEventGenerator>()).GetCloudAccount(id, true);

            Assert.Equal("Backups", account.DisplayName);
            Assert.Equal("store1", ((WindowsAzureCredentials)account.Credentials).AccountName);
            // The stored account comes back without its key.
            Assert.Null(((WindowsAzureCredentials)account.Credentials).AccountKey);
            // Only that GenerateEvent was called is checked, not its arguments.
            Assert.Contains("GenerateEvent", events.Calls);
        }

        [Fact]
        public void ANameIsTakenWhateverItsCase()
        {
            var service = CreateService(new Fake<IEventGenerator>());
            service.AddConfigurationAccount(AzureAccount("Backups", "store1"));

            // Names compare ignoring case, so "backups" clashes with "Backups".
            Assert.Throws<InvalidOperationException>(() => service.AddConfigurationAccount(AzureAccount("backups", "store2")));
        }

        [Fact]
        public void TheSameStorageAccountCannotBeAddedTwiceUnderAnotherName()
        {
            var service = CreateService(new Fake<IEventGenerator>());
            service.AddConfigurationAccount(AzureAccount("Backups", "store1"));

            // Storage account names also compare ignoring case: "STORE1" matches "store1" though
            // the display names differ.
            Assert.Throws<InvalidOperationException>(() => service.AddConfigurationAccount(AzureAccount("Other", "STORE1")));
        }

        [Fact]
        public void TheSameStorageAccountWithItsMetadataCannotBeAddedTwice()
        {
            var service = CreateService(new Fake<IEventGenerator>());
            var account = AzureAccount("Backups", "store1");
            // Both accounts carry AccountMetadata naming the same storage account and endpoint
            // suffix, and the second add must still be refused.
            account.AccountMetadata = new AzureAccountMetadata { StorageAccountName = "store1", EndpointSuffix = "core.windows.net" };
            service.AddConfigurationAccount(account);

            var again = AzureAccount("Other", "store1");
            again.AccountMetadata = new AzureAccountMetadata { StorageAccountName = "store1", EndpointSuffix = "core.windows.net" };
            Assert.Throws<InvalidOperationException>(() => service.AddConfigurationAccount(again));
        }

        [Fact]
        public void ADeletedOrUnknownAccountIsNotFound()
        {
            var service = CreateService(new Fake<IEventGenerator>());
            var id = service.AddConfigurationAccount(AzureAccount("Backups", "store1"));

            service.DeleteConfigurationAccount(id);

            // A deleted Id and an Id never added both throw InvalidOperationException, on lookup
            // and on delete.
            Assert.Throws<InvalidOperationException>(() => service.GetCloudAccount(id, false));
            Assert.Throws<InvalidOperationException>(() => service.DeleteConfigurationAccount(Guid.NewGuid()));
        }

        [Fact]
        public void EverySeedingCallDisposesTheProviderItUses()
        {
            var amazon = new Fake<IAmazonCloudProvider>();
            var service = CreateService(new Fake<IEventGenerator>(), new Fake<ICloudProviderFactory>().Returns("Create", amazon.Object));
            // Every call below goes through the factory's Create, which returns the same recording
            // provider each time.
            var request = new AmazonSeedJobRequest { Request = new ImportJobRequest { Bucket = "seed" } };

            service.ValidateRequest(request);
            service.CreateJob(request);
            service.UpdateJob("job", request);
            service.CancelJob(Guid.Empty, "job");
            service.SeedJobList(Guid.Empty);

            // Five calls, five Dispose calls: each call disposes the provider it obtained.
            Assert.Equal(5, amazon.Calls.Count(call => call == "Dispose"));
        }

        [Fact]
        public void ASeedingCallOnAnAccountNotOfAmazonDisposesItsProvider()
        {
            // A provider that is not an IAmazonCloudProvider makes CancelJob throw, and the
            // provider must still be disposed.
            var provider = new Fake<ICloudProvider>();
            var service = CreateService(new Fake<IEventGenerator>(), new Fake<ICloudProviderFactory>().Returns("Create", provider.Object));

            Assert.Throws<InvalidOperationException>(() => service.CancelJob(Guid.Empty, "job"));
            Assert.Contains("Dispose", provider.Calls);
        }

        [Fact]
        public void TheEc2EnvironmentIsReadThroughAServerThatIsDisposed()
        {
            // DescribeSecurityGroups is set to return an empty array.
            var server = new Fake<IEC2Server>().Returns("DescribeSecurityGroups", new Ec2VpcInfo[0]);
            var service = new CloudService(new ConfigurationService(_folder), new Fake<ICloudProviderFactory>().Object,
                new Fake<IEC2ServerFactory>().Returns("Create", server.Object).Object, new Fake<IEventGenerator>().Object);
            // An Amazon account is added first so GetEc2Environment has an account Id to look up.
            var id = service.AddConfigurationAccount(new CloudAccount { DisplayName = "ec2", CloudType = CloudType.AmazonCloud, Credentials = new AmazonCredentials() });

            service.GetEc2Environment(id, "UsEast1", "us-east-1a");

            Assert.Contains("Dispose", server.Calls);
        }

        /// <summary>
        /// Without a providers argument the factory has nothing configured; the EC2 server factory
        /// is never configured here.
        /// </summary>
        private CloudService CreateService(Fake<IEventGenerator> events, Fake<ICloudProviderFactory> providers = null)
        {
            return new CloudService(new ConfigurationService(_folder), (providers ?? new Fake<ICloudProviderFactory>()).Object,
                new Fake<IEC2ServerFactory>().Object, events.Object);
        }

        /// <summary>
        /// Only the display name and storage account name vary between tests; the key and endpoint
        /// suffix are fixed.
        /// </summary>
        private static CloudAccount AzureAccount(string name, string storageAccount)
        {
            return new CloudAccount
            {
                DisplayName = name,
                CloudType = CloudType.Azure,
                Credentials = new WindowsAzureCredentials { AccountName = storageAccount, AccountKey = "a2V5", EndpointSuffix = "core.windows.net" },
            };
        }
    }
}
