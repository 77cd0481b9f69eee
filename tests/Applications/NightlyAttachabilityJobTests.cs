/*
 * Runs the nightly attachability job over a single faked agent, with CreateJob controlling the
 * nightly setting, reachability and machine flags. The recovery points selector always returns an
 * empty dictionary, so no test has recovery points to check and none produces child jobs. The
 * event generator callback collects the skip-event details into _skipped, from which SkipReasons
 * reads the reasons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Sql;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Sql;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The nightly SQL attachability check: one child check per protected machine that has the nightly check on and
    /// recovery points with SQL Server databases still to check; the machines it skips get an event saying why.
    /// </summary>
    public class NightlyAttachabilityJobTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        private readonly Fake<IEventGenerator> _eventGenerator = new Fake<IEventGenerator>();
        private readonly Fake<IBackgroundJobInstanceBuilder> _builder = new Fake<IBackgroundJobInstanceBuilder>();
        /// <summary>
        /// The SqlService fake returns this same instance, so a test can change it before
        /// CreateJob, as the Windows 2003 test does.
        /// </summary>
        private readonly AttachabilitySettings _attachabilitySettings = new AttachabilitySettings();
        /// <summary>
        /// Collects details from every job run in a test; the silent-skip test runs two jobs into
        /// the same list.
        /// </summary>
        private readonly List<AgentAttachabilitySkippedEventDetailsInfo> _skipped = new List<AgentAttachabilitySkippedEventDetailsInfo>();

        public NightlyAttachabilityJobTests()
        {
            _eventGenerator.On("GenerateEvent", args =>
            {
                // OfType keeps only skip details, so other events raised by the job add nothing.
                _skipped.AddRange(args.OfType<AgentAttachabilitySkippedEventDetailsInfo>());
                return null;
            });
        }

        private NightlyAttachabilityJob CreateJob(bool nightlyCheckEnabled, bool reachable, MachineFlags machineFlags = MachineFlags.None)
        {
            var sqlSettings = new Fake<IConfigurator<AgentSqlSettings>>().Returns("Get", new AgentSqlSettings { EnableNightlyAttachabilityCheck = nightlyCheckEnabled });
            var agent = new Fake<IProtectedAgent>()
                .Returns("get_Id", _agentId)
                .Returns("get_DisplayName", "sql01")
                .Returns("get_MachineFlags", machineFlags)
                .Returns("IsReachable", reachable)
                .Returns("get_Configuration", new Fake<IAgentConfigurationController>().Returns("get_SqlSettings", sqlSettings.Object).Object)
                .Object;
            // Any id returns this agent, so the single id in the request always resolves to
            // "sql01".
            var agents = new Fake<IAgentsDictionary<IProtectedAgent>>().Returns("get_Item", agent);

            var request = new NightlyAttachabilityJobRequest();
            request.AgentIds.Add(_agentId);
            var job = new NightlyAttachabilityJob(request)
            {
                AgentsProvider = new Fake<IAgentsProvider>().Returns("get_ProtectedAgents", agents.Object).Object,
                SqlService = new Fake<ISqlService>().Returns("GetAttachabilitySettings", _attachabilitySettings).Object,
                RecoveryPointsSelector = new Fake<ICompleteRecoveryPointsSelector>().Returns("GetCompleteRecoveryPointsByProtectionGroups", new Dictionary<string, IRecoveryPoint>()).Object,
                BackgroundJobInstanceBuilder = _builder.Object,
                EventGenerator = _eventGenerator.Object,
                WhiteLabelingService = new Fake<IWhiteLabelingService>().Returns("get_WhiteLabelingInfo", new WhiteLabelingInfo { CoreProductName = "Core" }).Object,
                RateCalculatorFactory = new RateCalculatorFactory(),
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object
            };
            job.Initialize();
            return job;
        }

        private static void Run(BackgroundJob job)
        {
            var action = (Action)typeof(BackgroundJob).GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job);
            action();
        }

        private string[] SkipReasons()
        {
            return _skipped.Select(x => x.Reason).ToArray();
        }

        [Fact]
        public void AnOfflineMachineIsSkippedWithAnEventAndNoCheck()
        {
            var job = CreateJob(nightlyCheckEnabled: true, reachable: false);

            Run(job);

            // An unreachable agent with the check on gives exactly one skip, with the offline
            // reason. The builder is never asked for a child job.
            Assert.Equal(new[] { SqlLocalization.AgentIsOffline }, SkipReasons());
            Assert.Empty(job.ChildJobs);
            Assert.DoesNotContain("CreateJob", _builder.Calls);
        }

        [Fact]
        public void AWindows2003MachineIsSkippedWhenTheCheckRunsOnTheAgents()
        {
            // The agent-side check combined with the Windows2003System flag skips the machine,
            // with a reason that names "sql01".
            _attachabilitySettings.IsAgentSideAttachabilityEnabled = true;
            var job = CreateJob(nightlyCheckEnabled: true, reachable: true, machineFlags: MachineFlags.Windows2003System);

            Run(job);

            Assert.Contains("sql01", SkipReasons().Single());
            Assert.Empty(job.ChildJobs);
        }

        [Fact]
        public void AMachineWithTheNightlyCheckOffOrWithoutSqlRecoveryPointsIsLeftOutSilently()
        {
            // Nightly check off: no event and no child. The second job has the check on, but the
            // empty recovery points selector leaves nothing to check, so it also stays silent.
            var off = CreateJob(nightlyCheckEnabled: false, reachable: true);
            Run(off);
            var noRecoveryPoints = CreateJob(nightlyCheckEnabled: true, reachable: true);
            Run(noRecoveryPoints);

            Assert.Empty(SkipReasons());
            Assert.Empty(off.ChildJobs);
            Assert.Empty(noRecoveryPoints.ChildJobs);
        }
    }
}
