/*
 * Tests for the Oracle jobs, run synchronously. Database-level jobs take their instance from the
 * request and call the agent client. The tests read the client's recorded call names to check
 * which steps ran, in what order, and how far progress got. Parent jobs (remount and archive log
 * mode) get their instances from a real ProtectedAgent whose metadata cache yields a chosen set of
 * instances. They start children through a builder fake that records each
 * ChildBackgroundJobRequest in _childRequests, so tests assert which instances got a child. xUnit
 * creates a new class instance per test, so the fields start empty in every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.Oracle.EnableArchiveLogMode;
using Replay.Core.Contracts.Oracle.Remount;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Agents.Configuration;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Oracle.EnableArchiveLogMode;
using Replay.Core.Implementation.Oracle.Remount;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The Oracle jobs on a protected machine: remount (re-open) its databases, and switch them to ARCHIVELOG mode.
    /// </summary>
    public class OracleJobsTests
    {
        /// <summary>
        /// The same id goes into every request and every ProtectedAgent, so a job looking its agent
        /// up by the request's id finds the one built here.
        /// </summary>
        private readonly Guid _agentId = Guid.NewGuid();
        /// <summary>
        /// Every ProtectedAgent built by Agent gets this client. Tests set its behaviour before
        /// running a job and read its Calls afterwards.
        /// </summary>
        private readonly Fake<IAgentClient> _agentClient = new Fake<IAgentClient>();
        /// <summary>
        /// Only the archive log mode job gets this fake. Tests check its recorded calls for
        /// IncludeOracleVssWriter.
        /// </summary>
        private readonly Fake<IOracleService> _oracleService = new Fake<IOracleService>();
        /// <summary>
        /// Filled by the builder fake in the order the parent job creates children. The order
        /// assertions depend on that creation order.
        /// </summary>
        private readonly List<ChildBackgroundJobRequest> _childRequests = new List<ChildBackgroundJobRequest>();

        /// <summary>
        /// Defaults describe a healthy instance: running, in ARCHIVELOG mode and opened read-write.
        /// Each test overrides one property so that only that instance qualifies for a job. The
        /// listener and VSS writer flags are always true, so they never decide a case.
        /// </summary>
        private static OracleInstance Instance(string name, bool running = true, LogMode logMode = LogMode.Archive, DatabaseOpenMode openMode = DatabaseOpenMode.ReadWrite)
        {
            return new OracleInstance
            {
                Name = name,
                OracleHomeName = "OraDb12Home1",
                IsRunning = running,
                IsTnsListenerServiceRunning = true,
                IsVssWriterServiceRunning = true,
                Database = new OracleDatabase { LogMode = logMode, OpenMode = openMode }
            };
        }

        /// <summary>
        /// Builds a real ProtectedAgent whose metadata holds one Oracle home containing the given
        /// instances. With no arguments the home is empty, which suits database-level jobs that get
        /// their instance from the request.
        /// </summary>
        private ProtectedAgent Agent(params OracleInstance[] instances)
        {
            var home = new OracleHome();
            home.Instances.AddRange(instances);
            var metadata = new AgentMetadata { OracleMetadata = new OracleMetadata() };
            metadata.OracleMetadata.Homes.Add(home);

            // The display name is needed only because the agent reads protection settings through
            // the controller. Its value is not asserted anywhere.
            var settings = new Fake<IConfigurator<AgentProtectionSettings>>().Returns("Get", new AgentProtectionSettings { DisplayName = "oracle-host" });
            var controller = new Fake<IAgentConfigurationController>()
                .Returns("get_ProtectionSettings", settings.Object)
                .Returns("get_OfProtection", new Fake<IAgentProtectionConfigurator>().Object);
            // default(MachineFlags) means no flags are set.
            var agent = new ProtectedAgent(_agentId, _agentClient.Object, default(MachineFlags))
            {
                AgentConfigurationControllerFactory = new Fake<IAgentConfigurationControllerFactory>().Returns("Create", controller.Object).Object,
                MetadataCacheService = new Fake<IMetadataCacheService>().Returns("GetAgentMetadata", metadata).Object
            };
            // Initialize is called after the object initializer has set the configuration
            // controller factory and the metadata cache service, so both are in place when it
            // runs.
            agent.Initialize();
            return agent;
        }

        /// <summary>
        /// The indexer fake returns the same agent for any id, so any lookup through AllKnownAgents
        /// yields it.
        /// </summary>
        private IAgentsProvider Provider(IAgent agent)
        {
            var agents = new Fake<IAgentsDictionary<IAgent>>().Returns("get_Item", agent);
            return new Fake<IAgentsProvider>().Returns("get_AllKnownAgents", agents.Object).Object;
        }

        /// <summary>
        /// Each CreateJob call records its request and returns a new child fake. The child's Task
        /// has already finished and its Status is fixed, so anything waiting on a child does not
        /// block. The tests pass Completed here.
        /// </summary>
        private IBackgroundJobInstanceBuilder Builder<TChild>(JobStatus childStatus)
            where TChild : class, IChildBackgroundJob
        {
            return new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", args =>
            {
                _childRequests.Add((ChildBackgroundJobRequest)args[0]);
                return new Fake<TChild>()
                    .Returns("get_Task", Task.FromResult(0))
                    .Returns("get_Status", childStatus)
                    .Object;
            }).Object;
        }

        /// <summary>
        /// Exposes the protected Initialize and JobActionInternal so the test can run the job body
        /// on its own thread, without a background scheduler. The constructor supplies the rate
        /// calculator and organizer the job needs.
        /// </summary>
        private sealed class RemountJob : OracleRemountJob
        {
            public RemountJob(OracleRemountJobRequest request)
                : base(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory();
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object;
            }

            public void Run()
            {
                Initialize();
                JobActionInternal();
            }
        }

        /// <summary>
        /// Same pattern as RemountJob, for the parent archive log mode job.
        /// </summary>
        private sealed class ArchiveLogModeJob : EnableArchiveLogModeJob
        {
            public ArchiveLogModeJob(EnableArchiveLogModeJobRequest request)
                : base(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory();
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object;
            }

            public void Run()
            {
                Initialize();
                JobActionInternal();
            }
        }

        /// <summary>
        /// Database-level jobs here get only a rate calculator, with no organizer.
        /// </summary>
        private sealed class ArchiveLogModeOnDatabaseJob : EnableArchiveLogModeOnDatabaseJob
        {
            public ArchiveLogModeOnDatabaseJob(EnableArchiveLogModeOnDatabaseJobRequest request)
                : base(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory();
            }

            public void Run()
            {
                Initialize();
                JobActionInternal();
            }
        }

        /// <summary>
        /// Runs the per-database remount step synchronously, as the other wrappers do.
        /// </summary>
        private sealed class RemountDatabaseJob : OracleRemountDatabaseJob
        {
            public RemountDatabaseJob(OracleRemountDatabaseJobRequest request)
                : base(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory();
            }

            public void Run()
            {
                Initialize();
                JobActionInternal();
            }
        }

        /// <summary>
        /// The instance ORCL is only mounted, the state that needs reopening. The agent itself has
        /// no instances because the job works on the instance in its credentials.
        /// </summary>
        private RemountDatabaseJob CreateRemountDatabaseJob()
        {
            return new RemountDatabaseJob(new OracleRemountDatabaseJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object,
                AgentId = _agentId,
                InstanceCredentials = new OracleInstanceMetadataCredentials { Instance = Instance("ORCL", openMode: DatabaseOpenMode.Mounted) }
            })
            {
                AgentsProvider = Provider(Agent())
            };
        }

        /// <summary>
        /// The steps must appear in exactly this order: start the services, end backup mode, then
        /// open. Progress must end at 100.
        /// </summary>
        [Fact]
        public void RemountingADatabaseStartsItsServicesEndsBackupModeAndOpensIt()
        {
            var job = CreateRemountDatabaseJob();

            job.Run();

            var steps = new[] { "StartOracleInstanceService", "DisableBackupModeForOracleDatabase", "OpenOracleDatabase" };
            // Where(steps.Contains) keeps only these three names and preserves call order, so
            // other client calls are ignored. A repeated or reordered step would still fail the
            // equality.
            Assert.Equal(steps, _agentClient.Calls.Where(steps.Contains));
            Assert.Equal(100UL, job.Progress);
        }

        [Fact]
        public void ADatabaseWhoseServicesDoNotStartIsNotOpened()
        {
            // Only the service start fails. The exception must propagate, the database must not be
            // opened, and progress must stay at 0.
            _agentClient.On("StartOracleInstanceService", _ => { throw new InvalidOperationException("OracleServiceORCL did not start"); });
            var job = CreateRemountDatabaseJob();

            Assert.Throws<InvalidOperationException>(() => job.Run());
            Assert.DoesNotContain("OpenOracleDatabase", _agentClient.Calls);
            Assert.Equal(0UL, job.Progress);
        }

        /// <summary>
        /// Children are reported Completed. The Oracle service fake records whether the VSS writer
        /// was included afterwards.
        /// </summary>
        private ArchiveLogModeJob CreateArchiveLogModeJob(IAgent agent)
        {
            var request = new EnableArchiveLogModeJobRequest();
            request.AgentIds.Add(_agentId);
            return new ArchiveLogModeJob(request)
            {
                AgentsProvider = Provider(agent),
                BackgroundJobInstanceBuilder = Builder<IEnableArchiveLogModeOnDatabaseJob>(JobStatus.Completed),
                OracleService = _oracleService.Object
            };
        }

        /// <summary>
        /// HEALTHY is running and read-write, so it gets no child. STOPPED (not running) and
        /// MOUNTED (only mounted) each get one, in the order they sit in the home.
        /// </summary>
        [Fact]
        public void RemountReopensOnlyTheInstancesThatAreDownOrOnlyMounted()
        {
            var request = new OracleRemountJobRequest();
            request.AgentIds.Add(_agentId);
            var job = new RemountJob(request)
            {
                AgentsProvider = Provider(Agent(Instance("HEALTHY"), Instance("STOPPED", running: false), Instance("MOUNTED", openMode: DatabaseOpenMode.Mounted))),
                BackgroundJobInstanceBuilder = Builder<IOracleRemountDatabaseJob>(JobStatus.Completed)
            };

            job.Run();

            // Cast throws if any recorded request is not a remount database request.
            var remounted = _childRequests.Cast<OracleRemountDatabaseJobRequest>().Select(r => r.InstanceCredentials.Instance.Name);
            Assert.Equal(new[] { "STOPPED", "MOUNTED" }, remounted);
        }

        /// <summary>
        /// A plain IAgent fake is not a ProtectedAgent. The job must throw AgentNotFoundException
        /// before creating any child.
        /// </summary>
        [Fact]
        public void RemountOfAMachineThatIsNotProtectedFails()
        {
            var request = new OracleRemountJobRequest();
            request.AgentIds.Add(_agentId);
            var job = new RemountJob(request)
            {
                AgentsProvider = Provider(new Fake<IAgent>().Object),
                BackgroundJobInstanceBuilder = Builder<IOracleRemountDatabaseJob>(JobStatus.Completed)
            };

            Assert.Throws<AgentNotFoundException>(() => job.Run());
            Assert.Empty(_childRequests);
        }

        /// <summary>
        /// ARCH is already in ARCHIVELOG mode and is skipped. Only NOARCH gets a child job, and the
        /// VSS writer is included after the switch.
        /// </summary>
        [Fact]
        public void ArchiveLogModeIsSwitchedOnWhereItIsOffAndThenTheVssWriterIsIncluded()
        {
            var job = CreateArchiveLogModeJob(Agent(Instance("ARCH"), Instance("NOARCH", logMode: LogMode.NoArchive)));

            job.Run();

            var switched = _childRequests.Cast<EnableArchiveLogModeOnDatabaseJobRequest>().Select(r => r.InstanceCredentials.Instance.Name);
            Assert.Equal(new[] { "NOARCH" }, switched);
            Assert.Contains("IncludeOracleVssWriter", _oracleService.Calls);
        }

        /// <summary>
        /// NOARCH would qualify, but the stopped instance blocks the whole job. It must throw,
        /// create no child and not include the VSS writer.
        /// </summary>
        [Fact]
        public void ArchiveLogModeIsNotSwitchedWhileAnInstanceIsStopped()
        {
            var job = CreateArchiveLogModeJob(Agent(Instance("NOARCH", logMode: LogMode.NoArchive), Instance("STOPPED", running: false)));

            Assert.Throws<UnableToEnableArchiveLogModeException>(() => job.Run());
            Assert.Empty(_childRequests);
            Assert.DoesNotContain("IncludeOracleVssWriter", _oracleService.Calls);
        }

        /// <summary>
        /// The agent reports failure through ExceptionDetails instead of throwing. The detail wraps
        /// an inner error.
        /// </summary>
        [Fact]
        public void AFailedSwitchOnTheAgentFailsTheDatabaseJobWithTheInnermostError()
        {
            _agentClient.Returns("SwitchOracleDatabaseToArchiveLogMode", new EnableArchiveLogModeOnDatabaseResult
            {
                ExceptionDetails = new InvalidOperationException("sqlplus failed", new Exception("ORA-01126: database must be mounted"))
            });
            var job = new ArchiveLogModeOnDatabaseJob(new EnableArchiveLogModeOnDatabaseJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object,
                AgentId = _agentId,
                InstanceCredentials = new OracleInstanceMetadataCredentials { Instance = Instance("ORCL", logMode: LogMode.NoArchive) }
            })
            {
                AgentsProvider = Provider(Agent())
            };

            // The job must surface the failure as a SqlPlusCommandExecutorException. Its message
            // must come from the innermost exception ("ORA-01126…"), not from the outer "sqlplus
            // failed".
            var error = Assert.Throws<SqlPlusCommandExecutorException>(() => job.Run());
            Assert.Equal("ORA-01126: database must be mounted", error.Message);
        }
    }
}
