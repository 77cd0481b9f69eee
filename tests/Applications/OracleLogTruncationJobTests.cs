/*
 * Tests for OracleLogTruncationJob against fakes. The agent's Oracle settings configurator returns
 * _settings and records every Set into _saved. The recovery points provider yields one recovery
 * point whose single volume image carries Oracle metadata with instance ORCL at last sequence
 * 4711. The job body is a non-public Action property, which Run reads through reflection and
 * invokes synchronously after CreateJob has initialized the job. Tests check the arguments the
 * agent client receives and whether the settings were saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Replay.Agent.Contracts.Oracle;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.Oracle.LogTruncation;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Oracle.LogTruncation;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The truncation of an Oracle server's archive logs: the agent deletes the logs older than the retention,
    /// up to the last sequence numbers that the newest recovery point holds, and the Core notes when.
    /// </summary>
    public class OracleLogTruncationJobTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        private readonly Fake<IAgentClient> _agentClient = new Fake<IAgentClient>();
        /// <summary>
        /// The settings object returned by Get. Its contents are not asserted.
        /// </summary>
        private readonly AgentOracleSettings _settings = new AgentOracleSettings();
        /// <summary>
        /// Every object passed to the configurator's Set, in call order. A save here is how the job
        /// records the truncation time.
        /// </summary>
        private readonly List<AgentOracleSettings> _saved = new List<AgentOracleSettings>();

        private OracleLogTruncationJob CreateJob(OracleLogTruncationJobRequest request)
        {
            var configurator = new Fake<IConfigurator<AgentOracleSettings>>()
                .Returns("Get", _settings)
                .On("Set", args => { _saved.Add((AgentOracleSettings)args[0]); return null; });
            var configuration = new Fake<IAgentConfigurationController>().Returns("get_OracleSettings", configurator.Object);
            var agent = new Fake<IAgent>()
                .Returns("get_Id", _agentId)
                .Returns("get_Descriptor", new AgentDescriptor { DisplayName = "oracle01" })
                .Returns("get_Configuration", configuration.Object)
                .Object;
            // Backs GetEnumerator on the agents dictionary, so enumerating it yields the single
            // agent while the indexer returns the same agent.
            var pairs = new List<KeyValuePair<Guid, IAgent>> { new KeyValuePair<Guid, IAgent>(_agentId, agent) };
            var agents = new Fake<IAgentsDictionary<IAgent>>().Returns("get_Item", agent).On("GetEnumerator", _ => pairs.GetEnumerator());

            var home = new OracleHome();
            // 4711 is the sequence number the test later expects in LastSequenceNumbers for ORCL.
            home.Instances.Add(new OracleInstance { Name = "ORCL", Database = new OracleDatabase { LastLogFileSequenceNumber = 4711 } });
            var metadata = new AgentMetadata { OracleMetadata = new OracleMetadata() };
            metadata.OracleMetadata.Homes.Add(home);
            var image = new Fake<IVolumeImage>().Returns("get_HasOracleMetadata", true).Returns("get_Metadata", metadata).Object;
            var recoveryPoint = new Fake<IRecoveryPoint>().Returns("get_VolumeImages", new[] { image }).Object;
            var recoveryPoints = new Fake<IRecoveryPointsDictionary<IRecoveryPoint>>().Returns("get_Values", new[] { recoveryPoint });

            request.AgentIds.Add(_agentId);
            var job = new OracleLogTruncationJob(request)
            {
                AgentsProvider = new Fake<IAgentsProvider>().Returns("get_AllKnownAgents", agents.Object).Returns("get_AllAgents", agents.Object).Object,
                AgentClientFactory = new Fake<IAgentClientFactory>().Returns("Create", _agentClient.Object).Object,
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("QueryRecoveryPoints", recoveryPoints.Object).Object,
                RateCalculatorFactory = new RateCalculatorFactory(),
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object
            };
            // Initialize runs after every dependency has been assigned in the initializer above.
            job.Initialize();
            return job;
        }

        private static void Run(BackgroundJob job)
        {
            // JobActionInternal is looked up as a non-public instance property of BackgroundJob
            // holding an Action. If no such property exists, GetProperty returns null and the call
            // throws NullReferenceException.
            var action = (Action)typeof(BackgroundJob).GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job);
            action();
        }

        private static OracleLogTruncationJobRequest Request(string instanceName)
        {
            // A retention of 3 weeks gives a deletion date 21 days back. NumberArchiveFiles is
            // passed through unchanged (10).
            return new OracleLogTruncationJobRequest
            {
                InstanceName = instanceName,
                Parameters = new OracleLogsTruncationParameters
                {
                    RetentionPolicy = new OracleLogsRetentionPolicy { Unit = RetentionUnit.Weeks, Quantity = 3 },
                    NumberArchiveFiles = 10
                }
            };
        }

        [Fact]
        public void LogsOfAnInstanceOlderThanTheRetentionAreTruncatedUpToTheRecoveryPoint()
        {
            // The captured arguments are read back as [0], the instance name, and [1], the
            // truncation parameters.
            object[] call = null;
            _agentClient.On("TruncateOracleLogsForInstance", args => { call = args; return null; });

            Run(CreateJob(Request("ORCL")));

            var parameters = (AgentOracleLogsTruncationParameters)call[1];
            Assert.Equal("ORCL", call[0]);
            // 3 weeks gives UtcNow minus 21 days. The ±1 minute window absorbs the time between
            // the job computing the date and this check.
            Assert.InRange(parameters.DeletionDate, DateTime.UtcNow.AddDays(-21).AddMinutes(-1), DateTime.UtcNow.AddDays(-21).AddMinutes(1));
            Assert.Equal(10, parameters.NumberArchiveFiles);
            Assert.Equal(4711, parameters.LastSequenceNumbers.Single(n => n.OracleInstanceName == "ORCL").SequenceNumber);
            // A successful truncation must save the settings exactly once.
            Assert.Single(_saved);
        }

        [Fact]
        public void AFailedTruncationKeepsThePreviousTruncationTime()
        {
            // With a null instance name the job calls TruncateOracleLogs rather than the
            // per-instance call. It fails here, so the error must propagate and nothing may be
            // saved.
            _agentClient.On("TruncateOracleLogs", _ => { throw new InvalidOperationException("RMAN-06207"); });

            Assert.Throws<InvalidOperationException>(() => Run(CreateJob(Request(null))));
            Assert.Empty(_saved);
        }
    }
}
