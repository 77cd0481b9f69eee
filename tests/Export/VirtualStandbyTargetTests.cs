/*
 * Checks how virtual standby targets are chosen by location type and how the Hyper-V target
 * reports status when its host fails. The factory test passes Create a location type and expects a
 * Hyper-V or ESXi target, or NotSupportedException for a Workstation location. The status tests
 * give the Hyper-V target a FakeConnections factory. It counts each Create call and either throws
 * a preset error or returns a Connection whose WMI scope answers every query with nothing.
 * Configurations sharing a host and user are expected to cost one connection attempt. Every
 * machine of a failing or Hyper-V-less host must be reported with HypervisorStatus.NotPresent.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Export.VirtualStandbyTarget;
using Replay.Core.Implementation.Export.VirtualStandbyTarget;
using Replay.ServiceHost.Contracts.Services;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// The standby machines on a target (operate standby VMs): the target chosen by location kind, and the status of a
    /// Hyper-V host that can't be reached or has no Hyper-V.
    /// </summary>
    public class VirtualStandbyTargetTests
    {
        [Fact]
        public void FactoryGivesTheTargetOfEachSupportedLocationKindAndRefusesOthers()
        {
            // Create is exercised with every dependency left null except the connection factory,
            // the event sink and the services container, so the test relies on choosing a target
            // not touching the others.
            var factory = new VirtualStandbyTargetFactory(new FakeConnections(), null, null, null, null, null, new ExportQueueEntryTests.RecordingEvents(), new Container());

            Assert.IsType<HyperVVirtualStandbyTarget>(factory.Create(typeof(HyperVVirtualMachineLocation)));
            Assert.IsType<EsxiVirtualStandbyTarget>(factory.Create(typeof(VmwareEsxVirtualMachineLocation)));
            // A location kind with no standby target must raise NotSupportedException, not return
            // null or some default target.
            Assert.Throws<NotSupportedException>(() => factory.Create(typeof(VmwareWorkstationVirtualMachineLocation)));
        }

        [Fact]
        public void UnreachableHostGivesEveryMachineOfItNoHypervisorAndUnknownState()
        {
            // Setting Error makes every Create call throw, so the Hyper-V target sees the host as
            // unreachable; ManagementException is the WMI failure type.
            var connections = new FakeConnections { Error = new ManagementException("RPC server unavailable") };
            var target = CreateHyperVTarget(connections);
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();

            // Both configurations name host hv01 with user admin, so the assertions below expect
            // them to share one connection attempt and both to take its failure.
            VirtualStandbyTargetStatusCollection status = target.GetVirtualStandbyTargetStatus(new List<AgentExportConfiguration>
            {
                Configuration(first, "hv01", "admin"),
                Configuration(second, "hv01", "admin"),
            });

            // Both machines share one host and account: one connection attempt.
            Assert.Equal(1, connections.Attempts);
            // One status entry per configuration, even though no connection was made.
            Assert.Equal(2, status.Count);
            // Every entry must carry NotPresent for the hypervisor and Unknown for the machine,
            // because neither could be queried.
            Assert.All(status, s =>
            {
                Assert.Equal(HypervisorStatus.NotPresent, s.HypervisorStatus);
                Assert.Equal(VirtualMachineStatus.Unknown, s.VirtualMachineStatus);
            });
            // Results come back in the order the configurations were passed in.
            Assert.Equal(new[] { first, second }, new[] { status[0].AgentId, status[1].AgentId });
        }

        [Fact]
        public void ReachableHostWithoutHyperVManagementServiceIsReportedWithoutHypervisor()
        {
            // No Error is set, so Create succeeds and returns a Connection whose EmptyScope finds
            // none of the Hyper-V classes.
            var connections = new FakeConnections();
            var target = CreateHyperVTarget(connections);

            VirtualStandbyTargetStatusCollection status = target.GetVirtualStandbyTargetStatus(new List<AgentExportConfiguration>
            {
                Configuration(Guid.NewGuid(), "hv01", "admin"),
                Configuration(Guid.NewGuid(), "hv02", "admin"),
            });

            // Two hosts: two connection attempts.
            Assert.Equal(2, connections.Attempts);
            // A host that answers WMI but finds nothing counts as having no hypervisor, the same
            // as an unreachable one.
            Assert.All(status, s => Assert.Equal(HypervisorStatus.NotPresent, s.HypervisorStatus));
        }

        /// <summary>
        /// Builds the Hyper-V target with only the connection factory, an event sink and a token
        /// that never cancels; the other dependencies stay null.
        /// </summary>
        private static HyperVVirtualStandbyTarget CreateHyperVTarget(FakeConnections connections)
        {
            return new HyperVVirtualStandbyTarget(connections, null, null, null, null, new ExportQueueEntryTests.RecordingEvents(), CancellationToken.None);
        }

        /// <summary>
        /// The tests vary only the host and user; the remaining location fields are fixed values
        /// that just fill the location.
        /// </summary>
        private static AgentExportConfiguration Configuration(Guid agentId, string host, string user)
        {
            return new AgentExportConfiguration
            {
                AgentId = agentId,
                Location = new HyperVVirtualMachineLocation { HyperVServerAddress = host, UserName = user, Password = "secret", VirtualDisksLocation = @"D:\Standby" },
            };
        }

        /// <summary>
        /// Returns a Connection carrying the given host and version when Error is null; otherwise
        /// throws Error.
        /// </summary>
        private sealed class FakeConnections : IHyperVWmiConnectionFactory
        {
            public Exception Error { get; set; }

            public int Attempts { get; private set; }

            public IHyperVWmiConnection Create(string hostName, string userName, string password, HyperVVersion version)
            {
                // Counted before the throw, so a failed attempt still shows up in Attempts.
                Attempts++;
                if (Error != null)
                {
                    throw Error;
                }

                return new Connection { HostName = hostName, Version = version };
            }
        }

        /// <summary>
        /// Each connection creates its own EmptyScope once and exposes it as its WMI scope.
        /// </summary>
        private sealed class Connection : IHyperVWmiConnection
        {
            public string HostName { get; set; }

            public HyperVVersion Version { get; set; }

            public IHyperVWmiScope Wmi { get; } = new EmptyScope();
        }

        /// <summary>A host answering WMI but without the Hyper-V classes.</summary>
        private sealed class EmptyScope : IHyperVWmiScope
        {
            /// <summary>
            /// Both query forms yield empty sequences, so any enumeration over Hyper-V objects ends
            /// at once.
            /// </summary>
            public IEnumerable<ManagementObject> ExecuteQuery(string query, bool throwOnError)
            {
                return new ManagementObject[0];
            }

            public IEnumerable<T> ExecuteQuery<T>(string query, Func<ManagementObject, T> selector)
            {
                return new T[0];
            }

            /// <summary>
            /// Never invokes action, matching a query that found no objects.
            /// </summary>
            public void ExecuteQuery(string query, Action<ManagementObject> action, bool throwOnError)
            {
            }

            /// <summary>
            /// Null answers every class lookup, as for a class the host doesn't have.
            /// </summary>
            public ManagementObject FindManagementObject(string className)
            {
                return null;
            }

            /// <summary>
            /// Invoking WMI methods isn't supported by this scope and throws.
            /// </summary>
            public ManagementBaseObject GetMethodParameters(ManagementObject managementObject, string methodName)
            {
                throw new NotSupportedException();
            }

            public ManagementBaseObject InvokeObject(ManagementObject managementObject, string methodName, ManagementBaseObject inParameters)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reports no shutdown and no failed services, and ignores ShuttingDown subscriptions; the
        /// factory receives it as its services container.
        /// </summary>
        private sealed class Container : IServicesContainer
        {
            public CancellationToken ShutdownCancellationToken => CancellationToken.None;

            public event EventHandler ShuttingDown { add { } remove { } }

            public IDictionary<string, Exception> ServicesFailedToInitialize { get; } = new Dictionary<string, Exception>();

            public void RetryToStartFailedServices()
            {
            }
        }
    }
}
