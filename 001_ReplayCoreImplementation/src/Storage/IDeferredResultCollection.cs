using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Storage
{
    /// <summary>
    /// Results read from the database while they are enumerated; dispose it to close the cursor.
    /// </summary>
    public interface IDeferredResultCollection<out T> : IEnumerable<T>, IDisposable
    {
    }
}
