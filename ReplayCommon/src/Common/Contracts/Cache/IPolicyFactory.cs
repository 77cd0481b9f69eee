using System;
using System.Runtime.Caching;

namespace Replay.Common.Contracts.Cache
{
    /// <summary>
    /// Creates cache item policies that refresh their entry when it falls due: the reload
    /// delegate gives the new value (null drops the entry), and the entry lives for the period.
    /// </summary>
    public interface IPolicyFactory
    {
        CacheItemPolicy Create<T>(Func<T> reload, TimeSpan period, IMonitorFactory monitorFactory) where T : class;

        CacheItemPolicy Create<T>(Func<T> reload, Func<TimeSpan> period, IMonitorFactory monitorFactory) where T : class;
    }
}
