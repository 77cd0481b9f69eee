/*
 * Tests the guards in CloudVirtualMachineDeploymentService. Listing disks for deployment must
 * throw while an active Export job writes to the same Azure folder, and it must do so without
 * calling GetCloudAccount. Listing cloud services for an account id the cloud service does not
 * know must also throw. Only the job service, its jobs provider and the export job are given
 * answers; every other dependency is a Fake with nothing set up.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Cloud.Deployment.Certificate;
using Replay.Core.Contracts.Export;
using Replay.Common.Implementation.Cloud.WindowsAzure;
using Replay.Core.Implementation.Cloud;
using Replay.Core.Implementation.Cloud.Deployment;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class CloudVirtualMachineDeploymentServiceTests
    {
        [Fact]
        public void ExportedDisksAreNotListedWhileAnExportStillWritesThem()
        {
            var accountId = Guid.NewGuid();
            var running = new WindowsAzureDisksLocation { CloudAccountId = accountId, ContainerName = "exports", FolderName = "vm1" };
            // The export job exposes its target only through
            // ExportJobRequest.Location.DisksLocation, so the service must read that path to find
            // the clash.
            var exportJob = new Fake<IBackgroundJob>()
                .Returns("get_JobType", BackgroundJobType.Export)
                .Returns("get_Request", new ExportJobRequest { Location = new WindowsAzureVirtualMachineLocation { DisksLocation = running } });
            // The active jobs are reached through get_BackgroundJobsProvider and then
            // get_ActiveJobs, so both getters need answers.
            var provider = new Fake<IBackgroundJobsProvider>().Returns("get_ActiveJobs", new List<IBackgroundJob> { exportJob.Object });
            var jobs = new Fake<IBackgroundJobService>().Returns("get_BackgroundJobsProvider", provider.Object);
            var cloudService = new Fake<ICloudService>();
            var service = new CloudVirtualMachineDeploymentService(jobs.Object, new Fake<ICloudVirtualMachineDisksManagerFactory>().Object,
                cloudService.Object, new Fake<IWindowsAzureWrapperFactory>().Object, new Fake<ICloudVirtualMachineDeploymentValidationHelper>().Object,
                new Fake<IManagementCertificatesStorageService>().Object, new Fake<IExportQueueService>().Object, new Fake<IAgentsService>().Object);

            // This location differs from the running export only in the case of its container
            // name, "EXPORTS" against "exports", so the match must ignore case; the account and
            // folder are the same.
            var sameFolder = new WindowsAzureFilesLocation { CloudAccountId = accountId, ContainerName = "EXPORTS", FolderName = "vm1" };

            Assert.Throws<InvalidOperationException>(() => service.GetDisksAvailableForVirtualMachineDeployment(sameFolder));
            // The refusal comes before any GetCloudAccount call, so the clash is found from the
            // job list alone.
            Assert.DoesNotContain("GetCloudAccount", cloudService.Calls);
        }

        [Fact]
        public void DeploymentToAnUnknownCloudAccountIsRefused()
        {
            var service = new CloudVirtualMachineDeploymentService(new Fake<IBackgroundJobService>().Object, new Fake<ICloudVirtualMachineDisksManagerFactory>().Object,
                new Fake<ICloudService>().Object, new Fake<IWindowsAzureWrapperFactory>().Object, new Fake<ICloudVirtualMachineDeploymentValidationHelper>().Object,
                new Fake<IManagementCertificatesStorageService>().Object, new Fake<IExportQueueService>().Object, new Fake<IAgentsService>().Object);

            // Both ids are new and the cloud service has no answers set up, so the account is
            // unknown and the call throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => service.ListWindowsAzureCloudServices(Guid.NewGuid(), Guid.NewGuid()));
        }
    }
}
