/*
 * Tests RollupService validation. A real ConfigurationService stores its files in a unique
 * temporary folder, and the service's other dependencies are fakes. The agents dictionary only
 * knows _agentId, whose repository is Dvm. The tests check relocation rules, ForceRollup's
 * argument checks, and which policies WriteConfiguration accepts. Dispose removes the folder after
 * each test.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Repositories;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Rollup;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class RollupServiceTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps each test's configuration files apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p5-rollup-" + Guid.NewGuid().ToString("N"));
        private readonly Guid _agentId = Guid.NewGuid();
        private readonly Fake<IBackgroundJobService> _jobs = new Fake<IBackgroundJobService>();
        private readonly Fake<IAgentsDictionary<IAgent>> _agents = new Fake<IAgentsDictionary<IAgent>>();
        private readonly Fake<IRecoveryPointsProvider> _recoveryPoints = new Fake<IRecoveryPointsProvider>();

        public RollupServiceTests()
        {
            var repository = new Fake<IRepository>().Returns("get_RepositoryType", RepositoryType.Dvm);
            var agent = new Fake<IAgent>().Returns("get_Id", _agentId).Returns("get_Repository", repository.Object);
            // ContainsKey is true only for _agentId. get_Item returns the same agent for any key,
            // so "unknown" depends only on ContainsKey.
            _agents.On("ContainsKey", args => (Guid)args[0] == _agentId).Returns("get_Item", agent.Object);
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private RollupService CreateService()
        {
            var agentsProvider = new Fake<IAgentsProvider>().Returns("get_AllAgents", _agents.Object);
            return new RollupService(
                new ConfigurationService(_folder),
                _jobs.Object,
                new Fake<INightlyJobsService>().Object,
                agentsProvider.Object,
                _recoveryPoints.Object,
                new Fake<IEventGenerator>().Object,
                new Fake<IWhiteLabelingService>().Object);
        }

        private static RetentionDuration Duration(int quantity, RetentionUnit unit)
        {
            return new RetentionDuration { Enabled = true, Quantity = quantity, Unit = unit };
        }

        private static RetentionPolicy PolicyRelocatingAfter(int days)
        {
            // KeepAll covers 3 days and KeepOnePerHour covers 2 days. Only the relocation scope
            // changes between calls.
            var policy = new RetentionPolicy { KeepAll = Duration(3, RetentionUnit.Days), KeepOnePerHour = Duration(2, RetentionUnit.Days) };
            policy.RelocateOutdated.RelocationScope = Duration(days, RetentionUnit.Days);
            return policy;
        }

        [Fact]
        public void RelocationMustOutliveTheFinestKeptPoints()
        {
            var service = CreateService();

            // With 3 + 2 days of kept points, a 5-day relocation scope is refused and a 6-day
            // scope is accepted.
            Assert.Throws<InvalidConfigurationException>(() => service.ValidateRetentionPolicy(_agentId, PolicyRelocatingAfter(5)));
            service.ValidateRetentionPolicy(_agentId, PolicyRelocatingAfter(6));
        }

        [Fact]
        public void RelocationIsRefusedCoreWideAndForUnknownAgents()
        {
            var service = CreateService();

            // Guid.Empty is refused as a configuration error. An agent ID unknown to the
            // dictionary throws InvalidOperationException.
            Assert.Throws<InvalidConfigurationException>(() => service.ValidateRetentionPolicy(Guid.Empty, PolicyRelocatingAfter(6)));
            Assert.Throws<InvalidOperationException>(() => service.ValidateRetentionPolicy(Guid.NewGuid(), PolicyRelocatingAfter(6)));
        }

        [Fact]
        public void ForcedRollupNeedsRecoveryPoints()
        {
            // An agent fake with only an Id, while the recovery points fake has nothing
            // configured.
            var agent = new Fake<IAgent>().Returns("get_Id", _agentId).Object;

            Assert.Throws<InvalidOperationException>(() => CreateService().ForceRollup(agent));
            Assert.Throws<ArgumentNullException>(() => CreateService().ForceRollup(null));
            // Neither failed call may have pushed a job to the background job service.
            Assert.DoesNotContain("PushJobToStart", _jobs.Calls);
        }

        [Fact]
        public void RetentionPolicyOutOfRangeIsNotStored()
        {
            var service = CreateService();
            var policy = new RetentionPolicy { KeepOnePerDay = Duration(100, RetentionUnit.Days) };

            // A 100-day KeepOnePerDay is refused, and a 99-hour KeepOnePerDay is refused too.
            Assert.Throws<InvalidConfigurationException>(() => service.WriteConfiguration(new RollupServiceConfiguration { Policy = policy }));
            policy.KeepOnePerDay = Duration(99, RetentionUnit.Hours);
            Assert.Throws<InvalidConfigurationException>(() => service.WriteConfiguration(new RollupServiceConfiguration { Policy = policy }));

            policy.KeepOnePerDay = Duration(99, RetentionUnit.Weeks);
            policy.KeepAll = Duration(12, RetentionUnit.Hours);
            // A 99-week KeepOnePerDay with a 12-hour KeepAll is accepted and must read back with
            // KeepAll's quantity of 12.
            service.WriteConfiguration(new RollupServiceConfiguration { Policy = policy });
            Assert.Equal(12, service.ReadConfiguration().Policy.KeepAll.Quantity);
        }
    }
}
