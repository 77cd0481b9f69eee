/*
 * Checks O3EServerStorage as a keyed store of IO3EServer instances that raises ItemAdded and
 * ItemDeleted and owns the servers it holds. Adding the same key twice keeps the first server and
 * raises a single event. Deleting disposes the server before ItemDeleted fires, reading a missing
 * key throws, and disposing the storage disposes every server and leaves it empty. FakeServer
 * records only whether Dispose was called, which is what the ownership asserts look at.
 */
using System;
using System.Collections.Generic;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Implementation.O3E.ServerManagement;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    public class O3EServerStorageTests
    {
        [Fact]
        public void AddRaisesItemAddedOnceAndIgnoresADuplicateKey()
        {
            var storage = new O3EServerStorage();
            var added = new List<Guid>();
            // Event ids are collected in order, so the assert below also fails if the event is
            // raised twice for one key.
            storage.ItemAdded += (sender, args) => added.Add(args.ItemId);
            var id = Guid.NewGuid();
            var server = new FakeServer();

            storage.Add(id, server);
            // A second Add with the same id neither throws nor replaces: the indexer still returns
            // the first server, and only one event is recorded.
            storage.Add(id, new FakeServer());

            Assert.Equal(new[] { id }, added);
            Assert.Same(server, storage[id]);
        }

        [Fact]
        public void DeleteDisposesTheServerBeforeItemDeletedIsRaised()
        {
            var storage = new O3EServerStorage();
            var id = Guid.NewGuid();
            var server = new FakeServer();
            storage.Add(id, server);
            bool disposedWhenRaised = false;
            // The handler samples server.Disposed at the moment the event fires, proving disposal
            // happened before the event and not merely before Delete returned.
            storage.ItemDeleted += (sender, args) => disposedWhenRaised = server.Disposed && args.ItemId == id;

            storage.Delete(id);

            Assert.True(disposedWhenRaised);
            Assert.False(storage.ContainsKey(id));
        }

        [Fact]
        public void AMissingServerCanNotBeRead()
        {
            var storage = new O3EServerStorage();

            // A missing id throws InvalidOperationException rather than returning null.
            Assert.Throws<InvalidOperationException>(() => storage[Guid.NewGuid()]);
        }

        [Fact]
        public void DisposingTheStorageDisposesEveryServer()
        {
            var storage = new O3EServerStorage();
            var servers = new[] { new FakeServer(), new FakeServer() };
            foreach (var server in servers)
            {
                storage.Add(Guid.NewGuid(), server);
            }

            // Dispose has to dispose every held server and also clear the keys, as both asserts
            // below check.
            storage.Dispose();

            Assert.All(servers, x => Assert.True(x.Disposed));
            Assert.Empty(storage.Keys);
        }

        /// <summary>
        /// Stub server: its events are declared but never raised, its members return fixed values,
        /// and Dispose only sets the flag the tests read.
        /// </summary>
        private sealed class FakeServer : IO3EServer
        {
            public event EventHandler<O3EServerStatusChangedEventArgs> ServerStateChanged;

            public event EventHandler<O3EServerConfigurationChangedEventArgs> ServerConfigurationChanged;

            public bool Disposed { get; private set; }

            public O3EServerConfiguration Configuration { get; set; }

            public IEnumerable<IO3ERepository> HostedRepositories => new IO3ERepository[0];

            public bool IsFullyConfigured => true;

            public O3EServerSummaryInfo SummaryInfo => null;

            public IO3ESession Session => null;

            public ServerState ServerState => ServerState.Operational;

            public O3EServerVersionInfo VersionInfo => null;

            public bool ValidateAndFixSessionIfNeeded() => true;

            public void UpdateConfiguration()
            {
            }

            public void InitializeSession()
            {
            }

            public void CloseSession()
            {
            }

            public void Dispose()
            {
                Disposed = true;
            }
        }
    }
}
