/*
 * Tests the ESX server pool against a fake factory and server that record what the pool does to
 * them. The pool keeps one connected server per server, port and user name. Get returns the cached
 * one or creates, connects and refreshes a new one. Remove disposes a server and drops it, so the
 * next Get connects again, and a server whose Connect throws is disposed and not cached. The
 * factory's Created list gives the order and count of servers made, and each server's fields show
 * how it was connected, refreshed and disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Implementation.VSphere;
using VimApi;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    public class EsxServersPoolTests
    {
        [Fact]
        public void GetConnectsOncePerServerAndLogin()
        {
            var factory = new FakeServerFactory();
            using (var pool = new EsxServersPool(factory) { ConnectionLifetime = TimeSpan.FromMinutes(5) })
            {
                var first = pool.Get("vcenter", 443, "admin", "secret");
                var second = pool.Get("vcenter", 443, "admin", "secret");
                // Only the user name differs here, which is enough for a separate entry and a
                // second server.
                var otherLogin = pool.Get("vcenter", 443, "backup", "secret");

                Assert.Same(first, second);
                Assert.NotSame(first, otherLogin);
                // Two servers were made for three calls, because the second call with the same
                // login reused the first.
                Assert.Equal(2, factory.Created.Count);
                Assert.Equal("vcenter:443:admin", factory.Created[0].ConnectedTo);
                // There is one refresh over two Gets of the same server.
                Assert.Equal(1, factory.Created[0].RefreshCount);
                Assert.Equal("vcenter", first.Server);
            }
        }

        [Fact]
        public void RemoveDisposesTheServerAndTheNextGetConnectsAgain()
        {
            var factory = new FakeServerFactory();
            using (var pool = new EsxServersPool(factory) { ConnectionLifetime = TimeSpan.FromMinutes(5) })
            {
                var first = pool.Get("esx01", 443, "root", "secret");
                // Remove takes the server instance, not its login.
                pool.Remove(first);
                var second = pool.Get("esx01", 443, "root", "secret");

                // The removed server was disposed, and the next Get built a second one instead of
                // returning it.
                Assert.True(factory.Created[0].IsDisposed);
                Assert.NotSame(first, second);
                Assert.Equal(2, factory.Created.Count);
            }
        }

        [Fact]
        public void FailedConnectDisposesTheServerAndIsNotCached()
        {
            var factory = new FakeServerFactory { FailConnect = true };
            using (var pool = new EsxServersPool(factory) { ConnectionLifetime = TimeSpan.FromMinutes(5) })
            {
                // The fake server throws VcenterException from Connect, and the pool passes it on
                // after disposing that server.
                Assert.Throws<VcenterException>(() => pool.Get("esx01", 443, "root", "wrong"));
                Assert.True(factory.Created[0].IsDisposed);

                factory.FailConnect = false;
                // The same login now connects with a fresh server; the failed one was not cached,
                // so a second server is made.
                pool.Get("esx01", 443, "root", "wrong");
                Assert.Equal(2, factory.Created.Count);
            }
        }

        /// <summary>
        /// Creates a FakeServer on each call and keeps it in Created. FailConnect is read at
        /// creation, so changing it affects only servers made afterwards. The connection lifetime
        /// argument is ignored.
        /// </summary>
        private sealed class FakeServerFactory : IEsxServerFactory
        {
            public readonly List<FakeServer> Created = new List<FakeServer>();

            public bool FailConnect { get; set; }

            public IEsxServerInternal Create(TimeSpan connectionLifetime)
            {
                var server = new FakeServer(FailConnect);
                Created.Add(server);
                return server;
            }
        }

        /// <summary>
        /// Implements IEsxServerInternal just far enough for the pool. Connect, Refresh and Dispose
        /// record state and the properties return empty or null values. Every other member throws
        /// NotSupportedException, so a pool path that touched them would fail the test.
        /// </summary>
        private sealed class FakeServer : IEsxServerInternal
        {
            private readonly bool _failConnect;

            public FakeServer(bool failConnect)
            {
                _failConnect = failConnect;
            }

            /// <summary>
            /// The event accessors do nothing, so subscriptions are accepted and no event is ever
            /// raised.
            /// </summary>
            public event EventHandler<EsxObjectEventArgs> EsxObjectAdded { add { } remove { } }

            public event EventHandler<EsxObjectEventArgs> EsxObjectUpdated { add { } remove { } }

            /// <summary>
            /// Holds the server, port and user name joined by colons once Connect succeeds, and
            /// stays null otherwise.
            /// </summary>
            public string ConnectedTo { get; private set; }

            public int RefreshCount { get; private set; }

            public bool IsDisposed { get; private set; }

            public string Server { get; private set; }

            public int Port { get; private set; }

            public string SslThumbprint => null;

            /// <summary>
            /// True only between a successful Connect and Dispose.
            /// </summary>
            public bool IsConnected => ConnectedTo != null && !IsDisposed;

            public IEsxConnection Connection => null;

            public IEsxObjectsDictionary<EsxObjectBase> AllObjects => new EsxObjectsDictionary();

            public HostNetworkInfo ServerNetworkInfo => null;

            /// <summary>
            /// These collections are new and empty on every read.
            /// </summary>
            public IEnumerable<IEsxDatacenter> Datacenters => new IEsxDatacenter[0];

            public IEnumerable<IEsxVirtualMachine> VirtualMachines => new IEsxVirtualMachine[0];

            public IEnumerable<EsxComputeResource> ComputeResources => new EsxComputeResource[0];

            public IEnumerable<IEsxResourcePool> ResourcePools => new IEsxResourcePool[0];

            public IEnumerable<IEsxDatastore> Datastores => new IEsxDatastore[0];

            public Version EsxServerVersion => null;

            public EsxServerVersionInfo VersionInfo { get; set; }

            public ICollection<HostSystemInfo> HostSystems => new List<HostSystemInfo>();

            public EsxServerConfiguration ServerConfiguration => new EsxServerConfiguration();

            public void Connect(string server, int port, string userName, string password)
            {
                // Throws before any field is set, so a failed server keeps ConnectedTo null and
                // reports not connected.
                if (_failConnect)
                {
                    throw new VcenterException("Cannot complete login due to an incorrect user name or password.");
                }

                Server = server;
                Port = port;
                // The password stays out of ConnectedTo, so the tests compare login targets
                // without it.
                ConnectedTo = server + ":" + port + ":" + userName;
            }

            public void Refresh()
            {
                // Counts calls so the tests can see how often the pool refreshed this server.
                RefreshCount++;
            }

            public void Dispose()
            {
                // Only sets a flag; the tests still read the server's fields after disposal.
                IsDisposed = true;
            }

            /// <summary>
            /// The members from here on are outside what the pool is expected to call.
            /// </summary>
            public EsxServerSummary GetSummary() => throw new NotSupportedException();

            public EsxServerInfo GetInfo(string server, int port = -1) => throw new NotSupportedException();

            public IEsxVirtualMachine CreateVM(EsxVirtualMachineLocation location, VirtualMachineParameters parameters, CancellationToken cancellationToken) => throw new NotSupportedException();

            public IEsxVirtualMachine UpdateVM(IEsxVirtualMachine machine, VirtualMachineParameters parameters, CancellationToken cancellationToken) => throw new NotSupportedException();

            public IEsxVirtualMachine FindVM(EsxVirtualMachineLocation location, bool searchInAllResourcePools = true) => throw new NotSupportedException();

            public void ValidateEsxVirtualMachineLocation(EsxVirtualMachineLocation location) => throw new NotSupportedException();

            public void DeleteVM(IEsxVirtualMachine machine, CancellationToken cancellationToken) => throw new NotSupportedException();

            public bool VMExists(EsxVirtualMachineLocation location) => throw new NotSupportedException();

            public IEsxHostSystem FindHostSystem(string hostNameOrAddress) => throw new NotSupportedException();

            public IEnumerable<EsxVirtualMachineSummary> GetVirtualMachineSummaries(ICollection<string> parentIds, bool isAvailableOnly) => throw new NotSupportedException();

            public IEnumerable<IEsxObject> GetEsxObjectChildren(string parentObjectId, InventoryViewKind viewKind) => throw new NotSupportedException();

            public Uri GetEsxObjectUri(IEsxObject esxObject) => throw new NotSupportedException();

            public IEnumerable<EsxFileLocation> QueryDataStoreFiles(string datacenterId, string computerResourceId, string dataStoreId, string path, string[] patterns) => throw new NotSupportedException();

            public void Query(Action<VimService> serviceAction) => throw new NotSupportedException();

            public T Query<T>(Func<VimService, T> serviceAction) => throw new NotSupportedException();

            public ObjectContent[] GetObjectProperties(ManagedObjectReference collector, ManagedObjectReference objRef, string[] properties) => throw new NotSupportedException();

            public object GetDynamicProperty(ManagedObjectReference morRef, string propertyName) => throw new NotSupportedException();

            public void WaitForRunningTasks(ManagedObjectReference entityReference, CancellationToken cancellationToken) => throw new NotSupportedException();

            public void WaitForTaskCompletion(ManagedObjectReference task, Action<int, int> callback = null) => throw new NotSupportedException();

            public void WaitForTaskCompletion(ManagedObjectReference task, Action<int, int> callback, CancellationToken cancellationToken) => throw new NotSupportedException();

            public void AnswerQuestion(ManagedObjectReference virtualMachine, string questionId, string answer) => throw new NotSupportedException();

            public void SetCachedValue(string key, object value) => throw new NotSupportedException();

            public object GetCachedValue(string key) => throw new NotSupportedException();

            public void RemoveCachedValue(string key) => throw new NotSupportedException();

            public bool IsCacheContains(string key) => throw new NotSupportedException();

            public void DetachRemainingVirtualDisksFromCurrentVirtualMachine(CancellationToken cancellationToken) => throw new NotSupportedException();
        }
    }
}
