using System;
using System.Runtime.Caching;
using Replay.Common.Contracts.Cache;

namespace Replay.Common.Implementation.Cache
{
    /// <summary>
    /// Creates cache item policies whose entry is reloaded when its period has passed. The reload
    /// delegate gives the new value; a null value lets the entry go. The period delegate is asked
    /// once per policy, from the cache's update callback, so calls to it never overlap for one entry.
    /// </summary>
    public class PolicyFactory : IPolicyFactory
    {
        public CacheItemPolicy Create<T>(Func<T> reload, TimeSpan period, IMonitorFactory monitorFactory) where T : class
        {
            return Create(reload, () => period, monitorFactory);
        }

        public CacheItemPolicy Create<T>(Func<T> reload, Func<TimeSpan> period, IMonitorFactory monitorFactory) where T : class
        {
            if (reload == null) throw new ArgumentNullException(nameof(reload));
            if (period == null) throw new ArgumentNullException(nameof(period));
            if (monitorFactory == null) throw new ArgumentNullException(nameof(monitorFactory));

            var policy = new CacheItemPolicy();
            policy.ChangeMonitors.Add(monitorFactory.Create(period()));
            policy.UpdateCallback = arguments =>
            {
                if (arguments.RemovedReason != CacheEntryRemovedReason.Expired &&
                    arguments.RemovedReason != CacheEntryRemovedReason.ChangeMonitorChanged)
                {
                    return;
                }

                T value = reload();
                if (value == null)
                {
                    return;
                }

                arguments.UpdatedCacheItem = new CacheItem(arguments.Key, value, arguments.RegionName);
                arguments.UpdatedCacheItemPolicy = Create(reload, period, monitorFactory);
            };

            return policy;
        }
    }
}
