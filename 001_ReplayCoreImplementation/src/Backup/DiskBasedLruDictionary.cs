/*
 * Wraps a persistent hash keyed by 64-bit unsigned values and adds insert, update and lookup rules
 * on top of it. The hash comes from an IArchiveHashFactory resolved from the IoC container. Every
 * successful lookup re-inserts the found pair through Tickle. In DEBUG builds those re-insertions
 * are counted, and the count is logged with the record total on Dispose.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using C5;
using Replay.Core.Implementation.Backup.DiskHash;
using Replay.Core.Implementation.Backup.DiskHash.Factories;
using Replay.Common.Ioc;
using Replay.Logging;

namespace Replay.Core.Implementation.Backup
{
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Lru", Justification = "Correct according to Sam!")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "It is dictionary!")]
    public sealed class DiskBasedLruDictionary<T> : IDisposable where T : class
    {
        private readonly static ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private IPersistentHash<UInt64, T> _persistentDictionary;
        private UInt64 _tickled;

        /// <summary>
        /// maxSize is handed to the factory and copied into Capacity; this class never compares
        /// Count against Capacity itself.
        /// </summary>
        public DiskBasedLruDictionary(int maxSize)
        {
            var factory = Container.Current.Resolve<IArchiveHashFactory>();

            _persistentDictionary = factory.Create<T>(maxSize);
            Logger.Debug(BackupLocalization.ArchiveDedupeCacheCreated, maxSize);
            Capacity = maxSize;
        }

        public int Capacity { get; private set; }

        public UInt64 Count
        {
            get { return _persistentDictionary.Count; }
        }

        public bool Contains(UInt64 key)
        {
            return _persistentDictionary.Contains(key);
        }

        /// <summary>
        /// Compares by reference, not Equals: passing the same object again changes nothing, while
        /// an equal but distinct object is removed and then added again as a new entry.
        /// </summary>
        public void Update(UInt64 key, T value)
        {
            T old;

            if (_persistentDictionary.TryGetValue(key, out old))
            {
                if (ReferenceEquals(old, value))
                        // No need to visit a hash table twice
                    return;
                // If value is different - remove
                _persistentDictionary.Remove(key);
            }

            _persistentDictionary.Add(key, value);
        }

        /// <summary>
        /// Unlike Update, a key that already holds a different object is changed in place through
        /// the hash's own Update rather than removed and re-added; a missing key is simply added.
        /// </summary>
        public void Add(UInt64 key, T value)
        {
            T old;

            if (_persistentDictionary.TryGetValue(key, out old))
            {
                if (!ReferenceEquals(old, value))
                    _persistentDictionary.Update(key,value);
            }
            else
            {
                _persistentDictionary.Add(key, value);
            }
        }

        public void Remove(UInt64 key)
        {
            _persistentDictionary.Remove(key);
        }

        public bool TryGetValue(UInt64 key, out T value)
        {
            if (_persistentDictionary.TryGetValue(key, out value))
                // If value is found and existing - update age!
            {
                Tickle(key, value);
                return true;
            }
            // On a miss the out value is reset to null, so callers never see what the failed
            // lookup left in it.
            value = null;
            return false;
        }

        public void Clear()
        {
            _persistentDictionary.Clear();
        }

        /// <summary>
        /// After this the field is null, so any later member call on this instance, including a
        /// second Dispose, dereferences null and throws.
        /// </summary>
        public void Dispose()
        {
            LogStatistic();
            _persistentDictionary.Dispose();
            _persistentDictionary = null;
        }

        private void Tickle(UInt64 key, T value)
        {
            _persistentDictionary.Remove(key);
            _persistentDictionary.Add(key, value);
            Tickled();
        }

        /// <summary>
        /// Conditional strips calls to this method and to Tickled from non-DEBUG builds, so
        /// _tickled stays zero there.
        /// </summary>
        [Conditional("DEBUG")]
        void LogStatistic()
        {
            Logger.Debug("Archive cache tickled {0} of total {1} records", _tickled, Count);
        }

        [Conditional("DEBUG")]
        void Tickled()
        {
            _tickled++;
        }
    }
}
