/*
 * Tests the BMR USB key service against a configuration folder in the temp directory, using fakes
 * for background jobs, recovery content and the storage-objects provider. Each test builds a fresh
 * service through Service, so only the content helper varies between them. Dispose removes the
 * folder if a test created it.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Appliance.Bmr;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.Appliance;
using Replay.Core.Implementation.Appliance.Bmr;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public sealed class BmrUsbKeyServiceTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps each test's stored state apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-bmr-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The check is needed because a test may end before anything creates the folder.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private BmrUsbKeyService Service(Fake<IRasrContentHelper> content)
        {
            // The factory fake returns a fake storage-objects provider from
            // GetMsftStorageObjectsProvider, so the service can reach storage without real disks.
            var factory = new Fake<IMsftStorageObjectsProviderFactory>().Returns("GetMsftStorageObjectsProvider", new Fake<IMsftStorageObjectsProvider>().Object);
            return new BmrUsbKeyService(new ConfigurationService(_folder), new Fake<IBackgroundJobService>().Object, content.Object, factory.Object);
        }

        [Fact]
        public void MissingRecoveryContentFailsThePrerequisitesAndListsWhatIsMissing()
        {
            // One absent component is enough to fail the check. That component comes back in
            // RequiredComponents, and no USB target is offered.
            var content = new Fake<IRasrContentHelper>()
                .Returns("GetAbsentBmrContent", new[] { new BmrContent { SourceFileName = "bootmgr" } });

            var result = Service(content).CheckPrerequisites();

            Assert.False(result.CheckSuccess);
            Assert.Equal("bootmgr", Assert.Single(result.RequiredComponents).SourceFileName);
            Assert.Empty(result.ValidUsbTargets);
        }

        [Fact]
        public void AKeyNeverCreatedIsReportedSoAndUpdatesAreKept()
        {
            // With a default content helper and an empty folder, nothing is stored yet, so the
            // state reads as NeverCreated. An update written afterwards is read back with its
            // error text.
            var service = Service(new Fake<IRasrContentHelper>());

            Assert.Equal(CreateBmrUsbKeyState.NeverCreated, service.ObtainBmrUsbKeyDetails().State);

            service.UpdateBmrUsbKeyDetails(new CreateBmrUsbKeyDetails { State = CreateBmrUsbKeyState.Failed, ErrorString = "disk gone" });

            Assert.Equal("disk gone", service.ObtainBmrUsbKeyDetails().ErrorString);
        }
    }
}
