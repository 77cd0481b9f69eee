/*
 * Tests that the cloud provider factory picks the provider type from the account's cloud type.
 * Azure, Amazon and Glacier accounts each get their own provider, and only the Glacier one reports
 * archiving as available. An account without credentials is refused with
 * InvalidOperationException. A cloud type with no storage is refused with NotSupportedException.
 */
using System;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Cloud;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Implementation.Cloud;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class CloudProviderFactoryTests
    {
        /// <summary>
        /// Each test gets a new factory over its own empty IoC container.
        /// </summary>
        private readonly CloudProviderFactory _factory = new CloudProviderFactory(new Container());

        [Fact]
        public void EachAccountGetsTheProviderOfItsCloud()
        {
            // A Base64 string of 64 zero bytes gives an account key in a valid format, so the
            // Azure provider can be built without a real account.
            var azure = new CloudAccount { CloudType = CloudType.Azure, Credentials = new WindowsAzureCredentials { AccountName = "account", AccountKey = Convert.ToBase64String(new byte[64]) } };
            var amazon = new CloudAccount { CloudType = CloudType.AmazonCloud, Credentials = new AmazonCredentials { AccessKey = "key", SecretKey = "secret" } };
            var glacier = new CloudAccount { CloudType = CloudType.AmazonGlacier, Credentials = new AmazonCredentials { AccessKey = "key", SecretKey = "secret" } };

            // Each provider is disposed right after its asserts.
            using (var provider = _factory.Create(azure, "container"))
            {
                Assert.IsType<AzureCloudProvider>(provider);
                Assert.False(provider.IsArchiveAvailable());
            }

            using (var provider = _factory.Create(amazon, "bucket"))
            {
                Assert.IsType<AmazonCloudProvider>(provider);
            }

            using (var provider = _factory.Create(glacier, "bucket"))
            {
                Assert.IsType<AmazonGlacierCloudProvider>(provider);
                Assert.True(provider.IsArchiveAvailable());
            }
        }

        [Fact]
        public void AnAccountWithoutCredentialsGetsNoProvider()
        {
            // Same cloud type as the Amazon account above, but with no credentials, so the failure
            // comes only from the missing credentials.
            var account = new CloudAccount { CloudType = CloudType.AmazonCloud };

            Assert.Throws<InvalidOperationException>(() => _factory.Create(account, "bucket"));
        }

        [Fact]
        public void ACloudWithoutStorageGetsNoProvider()
        {
            // AmazonEC2 has valid credentials but no storage provider, so this failure is about
            // the cloud type.
            var account = new CloudAccount { CloudType = CloudType.AmazonEC2, Credentials = new AmazonCredentials { AccessKey = "key", SecretKey = "secret" } };

            Assert.Throws<NotSupportedException>(() => _factory.Create(account, "bucket"));
        }
    }
}
