/*
 * Tests how PushInstallService reports one machine's installation status from a background jobs
 * snapshot, where each machine's install is a child job under a parent push-install job. Service
 * fakes the jobs provider with the given jobs and makes every other dependency an inert fake. Each
 * test instance keeps its configuration in its own temp folder, removed in Dispose. A child
 * reports its own status while its parent runs, shows Failed when its parent failed, and an id
 * matching no job gives Unknown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.PushInstall;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public sealed class PushInstallServiceTests : IDisposable
    {
        /// <summary>
        /// A Guid in "N" format keeps each instance's configuration folder separate.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-push-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private PushInstallService Service(params BackgroundJobInfo[] jobs)
        {
            // Only parent jobs are passed in; their children are reachable only through each
            // parent's ChildJobsInfo.
            var provider = new Fake<IBackgroundJobsProvider>().Returns("get_AllJobsInfo", new List<BackgroundJobInfo>(jobs));
            return new PushInstallService(
                new ConfigurationService(_folder),
                new Fake<ICoreSettingsService>().Object,
                new Fake<IBackgroundJobService>().Object,
                provider.Object,
                new Fake<IWmiWrapperFactory>().Object,
                new Fake<IAgentsValidationHelper>().Object,
                new Fake<IAgentClientFactory>().Object,
                new Fake<IAgentsProvider>().Object,
                new Fake<IWhiteLabelingService>().Object);
        }

        /// <summary>
        /// Links the two jobs both ways, setting the child's ParentJobId and adding the child to
        /// the parent's ChildJobsInfo, so a lookup works from either side.
        /// </summary>
        private static BackgroundJobInfo Parent(JobStatus status, BackgroundJobInfo child)
        {
            var parent = new BackgroundJobInfo { Id = Guid.NewGuid(), Status = status, ChildJobsInfo = new BackgroundJobInfoCollection() };
            child.ParentJobId = parent.Id;
            parent.ChildJobsInfo.Add(child);
            return parent;
        }

        [Fact]
        public void AMachinesInstallationReportsItsOwnStatus()
        {
            var child = new BackgroundJobInfo { Id = Guid.NewGuid(), Status = JobStatus.Running };

            // The child's Running status is reported while its parent is also Running.
            Assert.Equal(JobStatus.Running, Service(Parent(JobStatus.Running, child)).GetInstallationStatus(child.Id));
        }

        [Fact]
        public void AFailedPushInstallFailsEachMachineAndAnUnknownJobIsUnknown()
        {
            var child = new BackgroundJobInfo { Id = Guid.NewGuid(), Status = JobStatus.Running };
            var service = Service(Parent(JobStatus.Failed, child));

            // The child is still Running, but its parent's Failed status takes precedence.
            Assert.Equal(JobStatus.Failed, service.GetInstallationStatus(child.Id));
            // A fresh Guid matches no parent and no child.
            Assert.Equal(JobStatus.Unknown, service.GetInstallationStatus(Guid.NewGuid()));
        }
    }
}
