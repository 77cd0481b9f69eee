/*
 * Tests Azure deployment checks that fail before any cloud call succeeds. The certificate storage
 * keeps its data under a temp folder made for each test, and Dispose deletes it afterwards.
 * Unknown subscriptions, an empty publish settings file, a cloud service whose production slot is
 * still deploying and a target container equal to the source all end in InvalidOperationException.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Events;
using Replay.Core.Implementation.Cloud.Deployment.Azure;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class AzureDeploymentChecksTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own class instance under xUnit, so each gets its own folder, and
        /// Dispose removes it after that test.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "management-certificates-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private ManagementCertificatesStorageService CreateStorage()
        {
            // The configuration service is rooted in the test folder, and the Azure wrapper
            // factory and event generator are empty fakes, so the storage only uses local files.
            return new ManagementCertificatesStorageService(new ConfigurationService(_folder),
                new Fake<IWindowsAzureWrapperFactory>().Object, new Fake<IEventGenerator>().Object);
        }

        [Fact]
        public void AnUnknownSubscriptionHasNoCertificateToRemoveOrFetch()
        {
            var storage = CreateStorage();

            Assert.Throws<InvalidOperationException>(() => storage.RemoveCertificate(Guid.NewGuid()));
            Assert.Throws<InvalidOperationException>(() => storage.GetCertificate(Guid.NewGuid()));
            // A storage with no certificates loaded lists none, and the lookups above fail for any
            // subscription id.
            Assert.Empty(storage.ListCertificates());
        }

        [Fact]
        public void AnEmptyPublishSettingsFileIsRefused()
        {
            Assert.Throws<InvalidOperationException>(() => CreateStorage().LoadCertificatesFromFile(string.Empty));
        }

        [Fact]
        public void ACloudServiceWhoseProductionSlotIsChangingIsBusy()
        {
            // The fake returns a deployment whose status is "Deploying" for the slot query, which
            // the validator treats as busy.
            var compute = new Fake<IAzureComputeManagementClientWrapper>()
                .Returns("GetDeploymentBySlot", new WindowsAzureDeploymentMetadata { Status = "Deploying" });
            var configuration = new WindowsAzureVirtualMachineDeploymentConfiguration { VirtualMachineName = "vm1", CloudServiceName = "svc1" };

            Assert.Throws<InvalidOperationException>(() => new WindowsAzureVirtualMachineDeploymentSlotValidator(compute.Object, configuration).Validate());
        }

        [Fact]
        public void DisksAreNotDeployedIntoTheirSourceContainer()
        {
            // The source container "exports" and the target "EXPORTS" differ only in case, yet
            // validation is expected to refuse them as the same container.
            var validator = new WindowsAzureVirtualMachineTargetContainerValidator(new CloudAccount(), "exports",
                new WindowsAzureDisksLocation { ContainerName = "EXPORTS", FolderName = "vm1" }, new Fake<IWindowsAzurePageBlobManagerFactory>().Object);

            Assert.Throws<InvalidOperationException>(() => validator.Validate());
        }
    }
}
