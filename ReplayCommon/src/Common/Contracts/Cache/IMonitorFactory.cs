using System;
using System.Runtime.Caching;

namespace Replay.Common.Contracts.Cache
{
    /// <summary>
    /// Creates the change monitors that make a cache entry fall due after a period.
    /// </summary>
    public interface IMonitorFactory
    {
        ChangeMonitor Create(TimeSpan period);
    }
}
