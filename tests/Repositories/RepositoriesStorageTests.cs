/*
 * Tests RepositoriesStorage, the in-memory set of repositories with its filtered dictionaries and
 * its events. DvmRepository builds the fake DVM repositories used here and by other test classes.
 * Each test adds repositories, then checks which views hold them, which events fire and in what
 * order, and how unknown ids and names are reported. The changes exercised are Add, AddRange,
 * Delete and Clear.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Tests.Jobs;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class RepositoriesStorageTests
    {
        /// <summary>
        /// Status defaults to Connected and replication-only to false, so a repository built with
        /// the defaults lands in the plain DVM and protection views and in no error view.
        /// </summary>
        internal static IDvmRepository DvmRepository(Guid id, string name, RepositoryStatus status = RepositoryStatus.Connected, bool replicationOnly = false)
        {
            var fake = new InterfaceFake<IDvmRepository>();
            var repository = fake.Object;
            // Equals is reference equality with this very object and the hash comes from the id,
            // giving the fake a stable identity for the storage's keyed collections.
            fake.On("Equals", a => ReferenceEquals(a[0], repository))
                .On("GetHashCode", _ => id.GetHashCode())
                .On("get_Id", _ => id)
                .On("get_Name", _ => name)
                .On("get_Status", _ => status)
                .On("get_IsReplicationOnly", _ => replicationOnly)
                .On("get_RepositoryType", _ => RepositoryType.Dvm);
            return repository;
        }

        [Fact]
        public void AddedRepositoryShowsInItsViewsAndIsAnnouncedOnce()
        {
            using (var storage = new RepositoriesStorage())
            {
                var added = new List<Guid>();
                storage.RepositoryAdded += (s, e) => added.AddRange(e.RepositoryIds);
                var repository = DvmRepository(Guid.NewGuid(), "Repository1");

                storage.Add(repository);
                // Adding the same instance twice must neither duplicate it nor raise
                // RepositoryAdded again.
                storage.Add(repository);

                Assert.Equal(new[] { repository.Id }, added);
                Assert.Same(repository, storage.AllRepositories[repository.Id]);
                // The protection view is keyed by name, and "Repository1" is found under the
                // lowercase "repository1".
                Assert.Same(repository, storage.DvmProtectionRepositories["repository1"]);
                Assert.Equal(1, storage.DvmRepositories.Count);
                Assert.Equal(0, storage.O3ERepositories.Count);
                Assert.Equal(0, storage.DvmReplicationOnlyRepositories.Count);
                Assert.Equal(0, storage.ErrorRepositories.Count);
            }
        }

        [Fact]
        public void StatusAndReplicationDecideTheFilteredViews()
        {
            using (var storage = new RepositoriesStorage())
            {
                var offline = DvmRepository(Guid.NewGuid(), "Offline", RepositoryStatus.Offline);
                var replicated = DvmRepository(Guid.NewGuid(), "Replicated", replicationOnly: true);
                storage.AddRange(new[] { offline, replicated });

                Assert.True(storage.DvmOfflineRepositories.ContainsKey(offline.Id));
                // An Offline repository counts as an error repository as well as an offline one,
                // while a Connected replication-only one is neither an error repository nor a
                // protection repository.
                Assert.True(storage.ErrorRepositories.ContainsKey(offline.Id));
                Assert.False(storage.ErrorRepositories.ContainsKey(replicated.Id));
                Assert.True(storage.AllReplicationOnlyRepositories.ContainsKey(replicated.Id));
                Assert.False(storage.AllProtectionRepositories.ContainsKey(replicated.Id));
            }
        }

        [Fact]
        public void DeleteDetachesBeforeDeletingAndIgnoresUnknownIds()
        {
            using (var storage = new RepositoriesStorage())
            {
                var repository = DvmRepository(Guid.NewGuid(), "Repository1");
                storage.Add(repository);
                var events = new List<string>();
                storage.RepositoryDetached += (s, e) => events.Add("detached " + e.RepositoryIds[0]);
                storage.RepositoryDeleted += (s, e) => events.Add("deleted " + e.RepositoryIds[0]);

                // An unknown id raises no event and no exception, which is why the list later
                // holds only the two entries for the real repository.
                storage.Delete(Guid.NewGuid());
                storage.Delete(repository.Id);

                // For the same id, the detach is announced before the delete.
                Assert.Equal(new[] { "detached " + repository.Id, "deleted " + repository.Id }, events);
                Assert.Equal(0, storage.AllRepositories.Count);
            }
        }

        [Fact]
        public void UnknownIdOrNameIsReportedAsUnavailableRepository()
        {
            using (var storage = new RepositoriesStorage())
            {
                Assert.Throws<RepositoryUnavailableException>(() => storage.AllRepositories[Guid.NewGuid()]);
                Assert.Throws<RepositoryUnavailableException>(() => storage.AllRepositories["missing"]);
                // The indexers throw RepositoryUnavailableException for an unknown id or name,
                // whereas FindByName returns null.
                Assert.Null(storage.AllRepositories.FindByName("missing"));
            }
        }

        [Fact]
        public void CloudRepositoryIsGivenEvenWhenNotAddedButOnlyByViewsItBelongsTo()
        {
            using (var storage = new RepositoriesStorage())
            {
                var cloudId = global::Cloud.DRaaS.Common.Contracts.Transfer.TransferServiceConstants.CloudRepositoryId;

                // The cloud repository id resolves in AllRepositories without ever being added,
                // but the DVM view still refuses it as unavailable.
                Assert.IsAssignableFrom<ICloudRepository>(storage.AllRepositories[cloudId]);
                Assert.Throws<RepositoryUnavailableException>(() => storage.DvmRepositories[cloudId]);
            }
        }

        [Fact]
        public void RemoveOnlyDetaches()
        {
            using (var storage = new RepositoriesStorage())
            {
                var repository = DvmRepository(Guid.NewGuid(), "Repository1");
                storage.Add(repository);
                var deleted = 0;
                var detached = 0;
                storage.RepositoryDeleted += (s, e) => deleted++;
                storage.RepositoryDetached += (s, e) => detached++;

                // Clear removes each repository and announces a detach for it, but raises no
                // delete.
                storage.Clear();

                Assert.Equal(0, deleted);
                Assert.Equal(1, detached);
                Assert.False(storage.AllRepositories.ContainsKey(repository.Id));
            }
        }
    }
}
