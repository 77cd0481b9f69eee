using System;
using System.Collections.Generic;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A read-only view of repositories by id that can also be searched by name.
    /// </summary>
    public interface IRepositoriesDictionary<TRepository> : IReadOnlyDictionary<Guid, TRepository>
        where TRepository : class
    {
        TRepository this[string name] { get; }

        TRepository FindByName(string name);
        TRepository GetValueOrDefault(Guid id);
    }
}
