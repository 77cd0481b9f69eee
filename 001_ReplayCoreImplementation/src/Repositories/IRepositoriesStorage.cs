using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// The shared pool of repositories: the provider's views and the changes to the pool.
    /// </summary>
    public interface IRepositoriesStorage : IRepositoriesProvider, IDisposable
    {
        void Add(IRepository repository);

        void Delete(Guid repositoryId);

        void AddRange(IEnumerable<IRepository> repositories);

        void Clear(RepositoryType repositoryType = RepositoryType.All);

        void Remove(Guid repositoryId);
    }
}
