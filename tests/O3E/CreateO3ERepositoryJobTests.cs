using System;
using System.Reflection;
using Replay.Common.Ioc;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Reporting.Contracts;
using Xunit;
using O3ERepositoryService = Replay.Core.Implementation.O3E.Phantom.O3ERepositoryService;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// Creating an O3E repository as the started Core does it.
    /// </summary>
    public class CreateO3ERepositoryJobTests
    {
        [Fact]
        public void TheCreationRunsUntilTheStorageServerIsAsked()
        {
            StartedCore.Run(() =>
            {
                // The resolved service is cast to its implementation class to call
                // StartCreateO3ERepositoryJob.
                var service = (O3ERepositoryService)Container.Current.Resolve<IO3ERepositoryService>();

                var job = service.StartCreateO3ERepositoryJob(new O3ERepositoryOverallConfiguration
                {
                    RepositorySpecification = new O3ERepositorySpecification { DisplayName = "Repository1" },
                    ServerConfiguration = new O3EServerConfiguration { HostName = "127.0.0.1", O3EUserName = "user", O3EPassword = "password" },
                    SecurityConfiguration = new O3ESecurityConfiguration()
                });
                // Wait rethrows the job's failure; only the fact that it throws is checked here,
                // and the cause is checked below.
                Assert.ThrowsAny<Exception>(() => job.Wait());

                Assert.Equal(JobStatus.Failed, job.Status);
                var cause = job.FailureReasonException;
                // The O3EException may be wrapped, so the loop follows InnerException until it
                // finds one or runs out; cause stays null only when none is in the chain.
                while (cause != null && !(cause is O3EException))
                {
                    cause = cause.InnerException;
                }
                Assert.NotNull(cause);
            });
        }

        [Fact]
        public void ARepositoryFoundOnAPlainAndAnEncryptedDeviceKeepsBothPaths()
        {
            // Both entries share one core id and one repository id, which is what makes them the
            // same repository.
            Guid coreId = Guid.NewGuid(), repositoryId = Guid.NewGuid();
            var found = new O3ERepositoryStoredCoreInfoCollection
            {
                new O3ERepositoryStoredCoreInfo { CoreInfo = new O3ERepositoryCoreInfo { CoreId = coreId, RepositoryId = repositoryId }, PathOnServer = new O3ERepositoryPath { Default = "Replay/Data", Encrypted = string.Empty } },
                new O3ERepositoryStoredCoreInfo { CoreInfo = new O3ERepositoryCoreInfo { CoreId = coreId, RepositoryId = repositoryId }, PathOnServer = new O3ERepositoryPath { Default = string.Empty, Encrypted = "Secure/EncryptedData" } },
            };
            // The merge is private and static, so it is found by reflection and invoked with a
            // null target.
            var merge = typeof(O3ERepositoryService).GetMethod("MergeSameRepositoryEncryptedStorage", BindingFlags.Static | BindingFlags.NonPublic);

            // Each entry holds one path and leaves the other empty; Assert.Single requires the two
            // entries to collapse into one.
            var merged = Assert.Single((O3ERepositoryStoredCoreInfoCollection)merge.Invoke(null, new object[] { found }));

            Assert.Equal("Replay/Data", merged.PathOnServer.Default);
            Assert.Equal("Secure/EncryptedData", merged.PathOnServer.Encrypted);
        }
    }
}
