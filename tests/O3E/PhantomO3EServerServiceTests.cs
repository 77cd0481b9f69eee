/*
 * Tests O3EServerService and the types around it with no storage server running. xUnit builds a
 * new instance for each test, so every test gets fresh fields: a temporary configuration folder,
 * the O3EServerStorage the service is built over, and an observer factory that records each
 * observer it makes. Servers are put straight into that storage, and the service's limit checks
 * and lookups are read back from it. Further tests cover deleting a repository, a repository probe
 * whose file already exists, and a status-observer tick that fails once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Core.Implementation.O3E.Phantom.ServerManagement;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;
using DvmRepository = Replay.Core.Contracts.Repositories.IDvmRepository;
using OldO3ERepository = Replay.Core.Contracts.O3E.IO3ERepository;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// Registering storage servers: the limits on servers and on repositories per server, and the
    /// status observer each registered server gets.
    /// </summary>
    public class PhantomO3EServerServiceTests : IDisposable
    {
        /// <summary>
        /// Dispose removes this folder recursively if it was created.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p4-servers-" + Guid.NewGuid().ToString("N"));
        private readonly O3EServerStorage _storage = new O3EServerStorage();
        private readonly FakeObserverFactory _observers = new FakeObserverFactory();
        private readonly O3EServerService _service;

        public PhantomO3EServerServiceTests()
        {
            // Dependencies these tests don't reach are passed as null; the service gets the shared
            // storage and the recording observer factory.
            _service = new O3EServerService(new ConfigurationService(_folder), null, null, new FakeRepositoriesProvider(), null, null, _observers, _storage, null, null);
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void AFourthServerIsRefusedButARegisteredHostStillPasses()
        {
            // Three registered servers reach the limit: a fourth host is refused, while a host
            // already registered passes the check again.
            AddServer("10.0.0.1", 0);
            AddServer("10.0.0.2", 0);
            AddServer("10.0.0.3", 0);

            Assert.Throws<InvalidOperationException>(() => _service.ValidateServerRestrictions("10.0.0.4"));
            _service.ValidateServerRestrictions("10.0.0.2");
        }

        [Fact]
        public void AServerWithTenRepositoriesTakesNoEleventh()
        {
            // Ten repositories fill a server and nine leave room; a host with no registered server
            // passes as well.
            AddServer("10.0.0.1", 10);
            AddServer("10.0.0.2", 9);

            Assert.Throws<InvalidOperationException>(() => _service.ValidateRepositoryRestrictions("10.0.0.1"));
            _service.ValidateRepositoryRestrictions("10.0.0.2");
            _service.ValidateRepositoryRestrictions("10.0.0.9");
        }

        [Fact]
        public void EachAddedServerIsObservedUntilItIsDeleted()
        {
            var first = AddServer("10.0.0.1", 0);
            AddServer("10.0.0.2", 0);

            // Deleting straight from the storage, without going through the service, is enough to
            // dispose the first server's observer, while the second one keeps running.
            _storage.Delete(first);

            Assert.Equal(2, _observers.Created.Count);
            Assert.True(_observers.Created[0].Disposed);
            Assert.False(_observers.Created[1].Disposed);
        }

        [Fact]
        public void ServersWithoutAHostNameAreNeverFound()
        {
            // A server registered with a null host name must match neither a null query nor an
            // empty one.
            AddServer(null, 0);

            Assert.Null(_service.FindServerByHostName(null));
            Assert.Null(_service.FindServerByHostName(string.Empty));
        }

        [Fact]
        public void DeletingARepositoryDeletesOnlyTheServerLeftWithoutRepositories()
        {
            // A separate service over a real RepositoriesStorage; it is not kept, because the test
            // reads only its effect on the two storages.
            var repositories = new Replay.Core.Implementation.Repositories.RepositoriesStorage();
            var storage = new O3EServerStorage();
            new O3EServerService(new ConfigurationService(_folder), null, null, repositories, null, null, _observers, storage, null, null);
            var hosting = Guid.NewGuid();
            var empty = Guid.NewGuid();
            // Both servers report no hosted repositories, yet only the server named by the deleted
            // repository's configuration is removed.
            storage.Add(hosting, new FakeServer { Configuration = new O3EServerConfiguration { HostName = "10.0.0.1", ServerId = hosting }, Repositories = new List<IO3ERepository>() });
            storage.Add(empty, new FakeServer { Configuration = new O3EServerConfiguration { HostName = "10.0.0.2", ServerId = empty }, Repositories = new List<IO3ERepository>() });
            var repositoryId = Guid.NewGuid();
            // The repository answers only Id and Configuration; every other member returns the
            // default of its type.
            repositories.Add(new Fake<IO3ERepository>().Returns("get_Id", repositoryId).Returns("get_Configuration", new O3ERepositoryConfiguration { ServerId = hosting }).Object);

            repositories.Delete(repositoryId);

            Assert.False(storage.ContainsKey(hosting));
            Assert.True(storage.ContainsKey(empty));
        }

        [Fact]
        public void AProbeWhoseFileIsAlreadyThereLeavesTheRepositoryAsItWas()
        {
            // CreateFile fails with ErrorCode.Exist, as when the probe file is already on the
            // device.
            var device = new Fake<IO3EDeviceInternal>().On("CreateFile", _ => { throw new O3EException("The file exists.", ErrorCode.Exist); });
            var registry = new Fake<IO3EVolumeSnapshotRegistryInternal>().Returns("get_DefaultDevice", device.Object);
            var repository = new O3ERepository(new O3ERepositoryConfiguration { Id = Guid.NewGuid(), DisplayName = "Repository1" }, Guid.NewGuid(), null,
                new Fake<IO3EMetadataCachingServiceFactory>().Object, new ConfigurationService(_folder), new Fake<IEventGenerator>().Object, null, null);
            // VolumeSnapshotRegistry is set by reflection so that the repository reaches the
            // device above.
            typeof(O3ERepository).GetProperty("VolumeSnapshotRegistry").SetValue(repository, registry.Object);
            var status = repository.Status;

            repository.VerifyConnectionAlive();

            Assert.Equal(status, repository.Status);
        }

        [Fact]
        public void AnObservationWhoseJobCheckFailsLetsTheNextOneRun()
        {
            var asked = 0;
            // The first read of ActiveJobs throws the way an enumeration over a changing
            // collection would; later reads return an empty list.
            var jobs = new Fake<IBackgroundJobsProvider>().On("get_ActiveJobs", _ =>
            {
                if (asked++ == 0)
                {
                    throw new InvalidOperationException("Collection was modified; enumeration operation may not execute.");
                }

                return new List<IBackgroundJob>();
            });
            var jobService = new Fake<IBackgroundJobService>().Returns("get_BackgroundJobsProvider", jobs.Object);
            var server = new FakeServer { Configuration = new O3EServerConfiguration { HostName = "10.0.0.1", ServerId = Guid.NewGuid() }, Repositories = new List<IO3ERepository>() };
            var observer = new O3EServerStatusObserver(server, jobService.Object, null, new FakeRepositoriesProvider(), TimeSpan.FromHours(1));
            // The ticks run directly through the non-public OnTimedEvent, with null for both of
            // its arguments.
            var tick = typeof(O3EServerStatusObserver).GetMethod("OnTimedEvent", BindingFlags.Instance | BindingFlags.NonPublic);

            // Reflection wraps the handler's exception in a TargetInvocationException, hence
            // ThrowsAny; the second tick must then run without throwing.
            Assert.ThrowsAny<Exception>(() => tick.Invoke(observer, new object[] { null, null }));
            tick.Invoke(observer, new object[] { null, null });
            observer.Dispose();

            // Two reads show that the second tick asked for the jobs again after the first one
            // failed.
            Assert.Equal(2, asked);
        }

        /// <summary>
        /// The server's Repositories list holds the given number of nulls, which is enough for
        /// checks that count repositories.
        /// </summary>
        private Guid AddServer(string host, int repositories)
        {
            var id = Guid.NewGuid();
            _storage.Add(id, new FakeServer
            {
                Configuration = new O3EServerConfiguration { HostName = host, ServerId = id },
                Repositories = Enumerable.Repeat<IO3ERepository>(null, repositories).ToList()
            });
            return id;
        }

        /// <summary>
        /// Records whether Dispose was called, so a test can tell a stopped observer from a running
        /// one.
        /// </summary>
        private sealed class FakeObserver : IDisposable
        {
            public bool Disposed { get; private set; }

            public void Dispose()
            {
                Disposed = true;
            }
        }

        private sealed class FakeObserverFactory : IO3EServerStatusObserverFactory
        {
            /// <summary>
            /// Observers are kept in creation order, so index 0 belongs to the first server added.
            /// </summary>
            public List<FakeObserver> Created { get; } = new List<FakeObserver>();

            public IDisposable Create(IO3EServer server)
            {
                var observer = new FakeObserver();
                Created.Add(observer);
                return observer;
            }
        }

        /// <summary>
        /// Answers with fixed values; HostedRepositories returns the settable Repositories list
        /// that AddServer fills.
        /// </summary>
        private sealed class FakeServer : IO3EServer
        {
            public event EventHandler<O3EServerConfigurationChangedEventArgs> ServerConfigurationChanged;

            public O3EServerConfiguration Configuration { get; set; }

            public List<IO3ERepository> Repositories { get; set; }

            public IEnumerable<IO3ERepository> HostedRepositories => Repositories;

            public bool IsFullyConfigured => true;

            public bool HasAdministrativeCredentials => true;

            public O3EServerSummaryInfo SummaryInfo => null;

            public IO3ESession Session => null;

            public ServerState ServerState => default(ServerState);

            public bool ServerObservationActive { get; set; }

            public O3EServerVersionInfo VersionInfo => null;

            public void UpdateConfiguration()
            {
                // Raises the configuration-changed event with null arguments, and only if it has
                // handlers.
                ServerConfigurationChanged?.Invoke(this, null);
            }

            public void UpdateHostEnvironmentSettings()
            {
            }

            public bool ValidateAndFixSessionIfNeeded()
            {
                return true;
            }

            public void RestartServices()
            {
            }

            public void InitializeSession()
            {
            }

            public void CloseSession()
            {
            }

            public void ValidateReadyForUpgrade()
            {
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Every repository dictionary answers null; only the three events carry behaviour.
        /// </summary>
        private sealed class FakeRepositoriesProvider : IRepositoriesProvider
        {
            public event EventHandler<RepositoryEventArgs> RepositoryAdded;

            public event EventHandler<RepositoryEventArgs> RepositoryDeleted;

            public event EventHandler<RepositoryEventArgs> RepositoryDetached;

            public IRepositoriesDictionary<IRepository> AllRepositories => null;

            public IRepositoriesDictionary<IRepository> AllProtectionRepositories => null;

            public IRepositoriesDictionary<IRepository> AllReplicationOnlyRepositories => null;

            public IRepositoriesDictionary<IRepository> OfflineRepositories => null;

            public IRepositoriesDictionary<IRepository> ErrorRepositories => null;

            public IRepositoriesDictionary<DvmRepository> DvmRepositories => null;

            public IRepositoriesDictionary<DvmRepository> DvmProtectionRepositories => null;

            public IRepositoriesDictionary<DvmRepository> DvmReplicationOnlyRepositories => null;

            public IRepositoriesDictionary<DvmRepository> DvmOfflineRepositories => null;

            public IRepositoriesDictionary<DvmRepository> DvmErrorRepositories => null;

            public IRepositoriesDictionary<OldO3ERepository> O3ERepositories => null;

            public IRepositoriesDictionary<OldO3ERepository> O3EOfflineRepositories => null;

            public IRepositoriesDictionary<OldO3ERepository> O3EErrorRepositories => null;

            public IRepositoriesDictionary<IO3ERepository> O3EPhantomRepositories => null;

            public IRepositoriesDictionary<IO3ERepository> O3EPhantomOfflineRepositories => null;

            public IRepositoriesDictionary<IO3ERepository> O3EPhantomErrorRepositories => null;

            public IRepositoriesDictionary<IBackupRepository> BackupRepositories => null;

            public IRepositoriesDictionary<IBackupRepository> BackupOfflineRepositories => null;

            public IRepositoriesDictionary<IBackupRepository> BackupErrorRepositories => null;

            /// <summary>
            /// Fires RepositoryAdded, RepositoryDeleted and RepositoryDetached in that order, each
            /// with null arguments and each only if it has handlers.
            /// </summary>
            public void Raise()
            {
                RepositoryAdded?.Invoke(this, null);
                RepositoryDeleted?.Invoke(this, null);
                RepositoryDetached?.Invoke(this, null);
            }
        }
    }
}
