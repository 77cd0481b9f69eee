using System.Collections.Generic;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// The inventory objects of a server by id.
    /// </summary>
    public interface IEsxObjectsDictionary<T> : IEnumerable<KeyValuePair<string, T>>
        where T : class
    {
        int Count { get; }

        T this[string id] { get; }

        bool ContainsKey(string id);

        bool TryGetValue(string id, out T value);
    }
}
