/*
 * Reference-counts shared mounts keyed by MountRequest, so equal requests get one MountHolder.
 * GetOrMakeMount raises the count or, for a new request, calls the supplied maker and stores the
 * result with count 1. Unregister lowers the count, removes the entry at zero and returns true
 * when no references remain. Both methods work under one lock.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.ReplayEngine
{
    public class SharedMountRegistry : ISharedMountRegistry
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IDictionary<MountRequest, Tuple<int, MountHolder>> _knownMounts;
        private readonly object _lock = new object();

        public SharedMountRegistry()
        {
            _knownMounts = new Dictionary<MountRequest, Tuple<int, MountHolder>>();
        }

        public MountHolder GetOrMakeMount(MountRequest mountRequest, Func<MountRequest, MountHolder> mountMaker)
        {
            Tuple<int, MountHolder> result;
            lock (_lock)
            {
                if (mountRequest == null)
                {
                    throw new ArgumentNullException(nameof(mountRequest), "Mount request cannot be null!");
                }

                // Example: a first request stores (1, new holder); an equal second request stores
                // (2, same holder). The maker runs inside the lock, so a slow maker blocks other
                // callers, and if it throws nothing is stored.
                result = _knownMounts.TryGetValue(mountRequest, out result)
                             ? new Tuple<int, MountHolder>(result.Item1 + 1, result.Item2)
                             : new Tuple<int, MountHolder>(1, mountMaker(mountRequest));
                _knownMounts[mountRequest] = result;
            }

            // Logging happens after the lock is released.
            _logger.Debug("Requested mount '{0}' of '{1}'", mountRequest.MountParameters.Flags, mountRequest.Id);
            return result.Item2;
        }

        public bool Unregister(MountRequest mountRequest)
        {
            int result = 0;
            lock (_lock)
            {
                Tuple<int, MountHolder> tuple;
                // A null or unknown request leaves result at 0, so the method returns true.
                if (mountRequest != null && _knownMounts.TryGetValue(mountRequest, out tuple))
                {
                    result = tuple.Item1 - 1;

                    // Entries are removed at zero, so a stored count is at least 1 and this cannot
                    // normally trigger.
                    if (result < 0)
                    {
                        throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Registered mounts count '{0}' is less than Zero. This should never happen!", result));
                    }

                    if (result == 0)
                    {
                        _knownMounts.Remove(mountRequest);
                        _logger.Debug("Disposed '{0}' mount of '{1}'", mountRequest.MountParameters.Flags, mountRequest.Id);
                    }
                    else
                    {
                        _knownMounts[mountRequest] = new Tuple<int, MountHolder>(result, tuple.Item2);
                    }
                }
            }

            // Example: a count of 2 becomes 1 and returns false; a count of 1 becomes 0, the entry
            // is removed and the method returns true.
            return result == 0;
        }
    }
}
