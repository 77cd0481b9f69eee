using System;
using Amazon.Runtime;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Amazon.Seeding;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Ioc;
using Replay.Core.Contracts.AmazonSeeding;
using Replay.Core.Contracts.Cloud;
using Xunit;

namespace Replay.Core.Tests.P7
{
    /// <summary>
    /// Seed jobs of an Amazon account through the started Core: the request is checked by the Core, then the call goes to
    /// Amazon's import/export service, which can't be reached from here.
    /// </summary>
    public class AmazonSeedJobsTests
    {
        [Fact]
        public void ASeedJobIsCheckedThenSentToAmazon()
        {
            StartedCore.Run(() =>
            {
                var cloud = Container.Current.Resolve<ICloudService>();
                var accountId = cloud.AddConfigurationAccount(new CloudAccount
                {
                    DisplayName = "seeding",
                    CloudType = CloudType.AmazonCloud,
                    Credentials = new AmazonCredentials { AccessKey = "AKIAEXAMPLE", SecretKey = "secret" }
                });

                Assert.Throws<ArgumentException>(() => cloud.CreateJob(new AmazonSeedJobRequest { AccountId = accountId, Request = new ImportJobRequest() }));
                Assert.Throws<AmazonServiceException>(() => cloud.CreateJob(new AmazonSeedJobRequest { AccountId = accountId, Request = new ImportJobRequest { Bucket = "seed" } }));
            });
        }
    }
}
