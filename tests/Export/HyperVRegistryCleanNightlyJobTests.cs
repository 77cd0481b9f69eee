/*
 * Test of the registry-clean nightly job that HyperVService registers during Initialize. The job
 * is captured from RegisterNightlyJob and then run over three fake hosts: one due whose clean
 * succeeds, one due whose clean reports a FailureReason, and one cleaned an hour ago with a
 * seven-day interval. Each host's configurator serves and changes a single settings object, so
 * LastRegistryClean can be read afterwards to see which hosts were stamped. Failures come out as
 * one AggregateException while the job's sequence is enumerated.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Agent.Contracts.HyperV.RegistryCleaner;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.HyperV;
using Replay.ServiceHost.Implementation.Configuration;
using WCFClientBase;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// The nightly clean of orphaned registry keys on the protected Hyper-V hosts.
    /// </summary>
    public class HyperVRegistryCleanNightlyJobTests
    {
        [Fact]
        public void EveryDueHostIsCleanedAndOnlyASuccessfulCleanIsStamped()
        {
            // LastRegistryClean defaults to DateTime.MinValue, so this host is due.
            var cleaned = Host(null);
            var failed = Host(new ServerError(new InvalidOperationException("access denied")));
            // One hour since the last clean is less than the seven-day interval, so this host is
            // not due.
            var recentlyCleaned = Host(null, DateTime.Now.AddHours(-1));
            var storage = new AgentsStorage();
            storage.Add(cleaned.Agent.Object);
            storage.Add(failed.Agent.Object);
            storage.Add(recentlyCleaned.Agent.Object);
            NightlyJobDescriptor job = null;
            // The job descriptor is captured here and stays null unless Initialize registers it.
            var nightlyJobs = new Fake<INightlyJobsService>().On("RegisterNightlyJob", args => { job = (NightlyJobDescriptor)args[0]; return null; });
            var events = new Fake<IEventGenerator>();
            var configuration = new ConfigurationService(Path.Combine(Path.GetTempPath(), "p8-registry-clean-" + Guid.NewGuid().ToString("N")));
            var service = new HyperVService(configuration, storage, nightlyJobs.Object, events.Object, null, null, null, null);
            // Initialize has to run first, because the job used below only exists once it has
            // registered.
            service.Initialize();

            var ids = new[] { cleaned.Agent.Object.Id, failed.Agent.Object.Id, recentlyCleaned.Agent.Object.Id };
            // ToList enumerates the returned sequence inside Assert.Throws, so every host is
            // processed before the failures surface.
            var error = Assert.Throws<AggregateException>(() => job.NightlyJobMethod(CancellationToken.None, Guid.NewGuid(), ids).ToList());

            // Only the failing host contributes an inner exception, and it keeps its ServerError's
            // message.
            Assert.Equal("access denied", Assert.Single(error.InnerExceptions).Message);
            // The successful host is stamped with the current time.
            Assert.True(DateTime.Now - cleaned.Settings.LastRegistryClean < TimeSpan.FromMinutes(1));
            // The failed host is not stamped, so its last clean stays at MinValue.
            Assert.Equal(DateTime.MinValue, failed.Settings.LastRegistryClean);
            Assert.DoesNotContain("CleanOrphanedRegistryKeys", recentlyCleaned.Client.Calls);
            // The run raises at least one event.
            Assert.Contains("GenerateEvent", events.Calls);
        }

        private static HostFakes Host(ServerError failure, DateTime lastClean = default(DateTime))
        {
            var host = new HostFakes { Settings = new AgentHyperVServerProtectionSettings { LastRegistryClean = lastClean, RegistryCleanInterval = TimeSpan.FromDays(7) } };
            // Change applies the passed action to the same Settings instance that Get returns, so
            // changes made by the job are visible to the test.
            var configurator = new Fake<IConfigurator<AgentHyperVServerProtectionSettings>>()
                .Returns("Get", host.Settings)
                .On("Change", args => { ((Action<AgentHyperVServerProtectionSettings>)args[0])(host.Settings); return null; });
            var configuration = new Fake<IAgentConfigurationController>().Returns("get_HyperVServerProtectionSettings", configurator.Object);
            // The clean reports as finished at once, carrying the given failure, or none when it
            // is null.
            host.Client = new Fake<IHyperVServerAgentClient>()
                .Returns("GetRegistryCleanStatus", new HyperVOrphanedRegistryKeysCleanStatus { IsFinished = true, FailureReason = failure });
            // The host is reachable, has type HyperVServer and hands out the fake client that
            // receives the clean calls.
            host.Agent = new Fake<IHyperVServerAgent>()
                .Returns("get_Id", Guid.NewGuid())
                .Returns("get_DisplayName", "host")
                .Returns("get_AgentType", AgentType.HyperVServer)
                .Returns("get_Configuration", configuration.Object)
                .Returns("IsReachable", true)
                .Returns("get_LastKnownVersion", new Version(6, 4))
                .Returns("GetAgentClient", host.Client.Object);
            return host;
        }

        /// <summary>
        /// Holds the settings, client fake and agent fake of one host, so assertions can reach each
        /// of them.
        /// </summary>
        private sealed class HostFakes
        {
            public AgentHyperVServerProtectionSettings Settings { get; set; }

            public Fake<IHyperVServerAgentClient> Client { get; set; }

            public Fake<IHyperVServerAgent> Agent { get; set; }
        }
    }
}
