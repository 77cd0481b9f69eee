using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A read-only view of repositories by id; name lookups ignore case.
    /// </summary>
    public interface IRepositoriesDictionary<TRepository> : IEnumerable<KeyValuePair<Guid, TRepository>>
        where TRepository : class
    {
        int Count { get; }

        IEnumerable<Guid> Keys { get; }

        IEnumerable<TRepository> Values { get; }

        TRepository this[Guid key] { get; }

        TRepository this[string name] { get; }

        TRepository FindByName(string name);

        bool ContainsKey(Guid key);

        bool TryGetValue(Guid key, out TRepository value);
    }
}
