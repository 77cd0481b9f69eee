/*
 * Checks the compatibility rules between background jobs. The rules storage is built over fakes
 * that answer with defaults and is initialized for each test. SelectJobsCompatibilityInfo takes
 * the pending job and then the running one. It returns null when they may run together, or an info
 * naming the refusing rule or message. The cases cover maintenance of the same or different
 * repositories, mountability checks, and recovery point attachability with agent-side checks off
 * or on.
 */
using System;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Exchange.MountabilityChecks;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Sql;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs;
using Replay.Core.Implementation.Repositories.Jobs;
using Replay.Core.Implementation.Sql;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class BackgroundJobsCompatibilityRulesStorageTests
    {
        private readonly BackgroundJobsCompatibilityRulesStorage _rules;

        public BackgroundJobsCompatibilityRulesStorageTests()
        {
            var retrievers = new BackgroundJobRepositoriesRetrieverFactory(new Fake<IAgentsProvider>().Object, new Fake<IAgentsRecoveryPointsProvider>().Object);
            _rules = new BackgroundJobsCompatibilityRulesStorage(retrievers, new Fake<IWhiteLabelingService>().Object,
                new Fake<IConfigurationService>().Object, new Fake<IAgentsProvider>().Object);
            // Initialize must run before any rule is selected.
            _rules.Initialize();
        }

        [Fact]
        public void SecondMaintenanceOfTheSameRepositoryIsRefused()
        {
            var repositoryId = Guid.NewGuid();

            // Two maintenance jobs on one repository: the pending one must be refused under the
            // same-repository rule.
            var info = _rules.SelectJobsCompatibilityInfo(Maintain(repositoryId), Maintain(repositoryId));

            Assert.NotNull(info);
            Assert.Equal(JobIncompatibleRule.IncompatibleWithSameRepository, info.JobIncompatibleRule);
        }

        [Fact]
        public void MaintenanceOfAnotherRepositoryMayRunAlongside()
        {
            // Different repository ids give null, meaning no conflict.
            Assert.Null(_rules.SelectJobsCompatibilityInfo(Maintain(Guid.NewGuid()), Maintain(Guid.NewGuid())));
        }

        [Fact]
        public void MountabilityCheckWaitsForARunningOne()
        {
            // Different recovery points, yet a running mountability check still holds back the
            // other, with the message checked below.
            var running = new MountabilityCheckJob(new MountabilityCheckJobRequest { RecoveryPointId = "rp1" });
            var pending = new MountabilityCheckJob(new MountabilityCheckJobRequest { RecoveryPointId = "rp2" });

            var info = _rules.SelectJobsCompatibilityInfo(pending, running);

            Assert.Equal("Cannot run the same mountability check.", info?.CompatibilityErrorLocalizedMessage);
        }

        [Fact]
        public void AttachabilityChecksOfRecoveryPointsWaitForEachOtherUnlessTheAgentsCheck()
        {
            var onCore = new AttachabilitySettings { IsAgentSideAttachabilityEnabled = false };
            var onAgents = new AttachabilitySettings { IsAgentSideAttachabilityEnabled = true };

            // With agent-side attachability off, checks of different recovery points conflict; the
            // null-conditional lets a null info fail the assertion instead of throwing.
            var info = _rules.SelectJobsCompatibilityInfo(Attachability("rp1", onCore), Attachability("rp2", onCore));

            Assert.Equal(JobIncompatibleRule.IncompatibleWithSameAgentOrAgentSideAttachabilityDisabled, info?.JobIncompatibleRule);
            // With agent-side attachability on, the same pair may run together.
            Assert.Null(_rules.SelectJobsCompatibilityInfo(Attachability("rp1", onAgents), Attachability("rp2", onAgents)));
        }

        private static RecoveryPointAttachabilityJob Attachability(string recoveryPointId, AttachabilitySettings settings)
        {
            return new RecoveryPointAttachabilityJob(new RecoveryPointAttachabilityJobRequest { RecoveryPointId = recoveryPointId, AttachabilitySettings = settings });
        }

        private static MaintainRepositoryJob Maintain(Guid repositoryId)
        {
            return new MaintainRepositoryJob(new MaintainRepositoryJobRequest { RepositoryId = repositoryId });
        }
    }
}
