using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.RecoveryPoints
{
    /// <summary>
    /// Container that contains information about all volume image locks
    /// for current volume image.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
        Justification = "It is correct")]
    public class VolumeImageLockContainer : IDisposable
    {
        /// <summary>
        /// Holds one lock count per purpose-flag combination. Entries are never removed, and a
        /// count never drops below zero.
        /// </summary>
        private readonly ConcurrentDictionary<VolumeImageLockPurposeFlags, int> _lockDictionary;
        /// <summary>
        /// The dictionary is concurrent, but the queries below read many entries at once. Readers
        /// take the read lock and Add/Remove take the write lock, so a query never sees a
        /// half-applied change.
        /// </summary>
        private ReaderWriterLockSlim _lockSlim;
        /// <summary>
        /// 0 until disposed and 1 after. CompareExchange lets only the first Dispose call release
        /// the lock.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="VolumeImageLockContainer"/> class.
        /// </summary>
        public VolumeImageLockContainer()
        {
            _lockSlim = new ReaderWriterLockSlim();
            _lockDictionary = new ConcurrentDictionary<VolumeImageLockPurposeFlags, int>();
        }

        /// <summary>
        /// Gets a value indicating whether volume image is locked.
        /// </summary>
        /// <value>
        ///   <c>true</c> if volume image is locked; otherwise, <c>false</c>.
        /// </value>
        public bool IsLocked
        {
            get
            {
                _lockSlim.EnterReadLock();
                try
                {
                    // Counts on keys that include the O3E bit are ignored here and in the other
                    // properties.
                    return FilterWithoutO3EFlag().Values.Any(item => item > 0);
                }
                finally
                {
                    _lockSlim.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether volume image is locked for reading.
        /// </summary>
        /// <value>
        ///   <c>true</c> if volume image is locked for reading otherwise, <c>false</c>.
        /// </value>
        public bool IsAnyReadLocked
        {
            get
            {
                _lockSlim.EnterReadLock();
                try
                {
                    // HasFlag also matches combined keys, so a Read|Write entry counts as both
                    // read-locked and write-locked.
                    return FilterWithoutO3EFlag().Any(
                        item => item.Key.HasFlag(VolumeImageLockPurposeFlags.Read) && item.Value > 0);
                }
                finally
                {
                    _lockSlim.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether volume image is locked for writing.
        /// </summary>
        /// <value>
        ///   <c>true</c> if volume image is locked for writing; otherwise, <c>false</c>.
        /// </value>
        public bool IsAnyWriteLocked
        {
            get
            {
                _lockSlim.EnterReadLock();
                try
                {
                    return FilterWithoutO3EFlag().Any(
                        item => item.Key.HasFlag(VolumeImageLockPurposeFlags.Write) && item.Value > 0);
                }
                finally
                {
                    _lockSlim.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Gets all not empty volume image purpose flags.
        /// </summary>
        public VolumeImageLockPurposeFlags LockPurposeFlags
        {
            get
            {
                _lockSlim.EnterReadLock();
                try
                {
                    // ORs together every key with a positive count. For example, Read=1 and
                    // Write=0 gives Read, and Read=1 and Write=2 gives Read|Write. With no held
                    // locks the result is None.
                    return FilterWithoutO3EFlag()
                        .Where(item => item.Value > 0)
                        .Aggregate(VolumeImageLockPurposeFlags.None, (current, item) => current | item.Key);
                }
                finally
                {
                    _lockSlim.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Gets the lock count.
        /// </summary>
        public int LocksCount
        {
            get
            {
                _lockSlim.EnterReadLock();
                try
                {
                    // For example, Read=2, Write=1 and an O3E entry of 4 gives 3.
                    return FilterWithoutO3EFlag().Values.Sum();
                }
                finally
                {
                    _lockSlim.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Returns a value indicating whether volume image is locked for current operation.
        /// </summary>
        /// <param name="purposeFlags">The purpose flags.</param>
        /// <returns>Returns a value indicating whether volume image is locked for current operation.</returns>
        public bool IsLockedBy(VolumeImageLockPurposeFlags purposeFlags)
        {
            _lockSlim.EnterReadLock();
            try
            {                
                // Unlike the properties, this counts O3E keys too. A key matches when it holds
                // every bit of purposeFlags, and None matches all keys.
                return _lockDictionary.Sum(x => x.Key.HasFlag(purposeFlags) ? x.Value : 0) > 0;
            }
            finally
            {
                _lockSlim.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns summary lock count.
        /// </summary>
        /// <param name="purposeFlags">The purpose flags.</param>
        /// <returns>Returns summary lock count.</returns>
        /// <remarks>
        /// Numbers of flags are supported.
        /// </remarks>
        public int GetLockCountByPurpose(VolumeImageLockPurposeFlags purposeFlags)
        {
            _lockSlim.EnterReadLock();
            try
            {
                // For example, with Read=2 and Read|Write=1, asking for Read gives 3 and asking
                // for Read|Write gives 1.
                return _lockDictionary.Sum(x => x.Key.HasFlag(purposeFlags) ? x.Value : 0);
            }
            finally
            {
                _lockSlim.ExitReadLock();
            }
        }

        /// <summary>
        /// Adds the specified volume image lock purpose flags.
        /// </summary>
        /// <param name="volumeImageLockPurposeFlags">The volume image lock purpose flags.</param>
        /// <returns>Returns lock count for given lock descriptor.</returns>
        public int Add(VolumeImageLockPurposeFlags volumeImageLockPurposeFlags)
        {
            _lockSlim.EnterWriteLock();
            try
            {
                // Returns the new count; the first Add for a key stores 1.
                return _lockDictionary.AddOrUpdate(volumeImageLockPurposeFlags, 1, (purpose, i) => i + 1);
            }
            finally
            {
                _lockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes the specified volume image lock purpose flags.
        /// </summary>
        /// <param name="volumeImageLockPurposeFlags">The volume image lock purpose flags.</param>
        /// <returns>Returns lock count for given lock descriptor.</returns>
        public int Remove(VolumeImageLockPurposeFlags volumeImageLockPurposeFlags)
        {
            _lockSlim.EnterWriteLock();
            try
            {
                // An extra Remove leaves the count at 0, and removing an unseen key stores it with
                // 0.
                return _lockDictionary.AddOrUpdate(volumeImageLockPurposeFlags, 0, (purpose, i) => i == 0 ? 0 : i - 1);
            }
            finally
            {
                _lockSlim.ExitWriteLock();
            }
        }

        /// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        ///     <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
        ///     resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) == 0)
            {
                if (_lockSlim != null)
                {
                    _lockSlim.Dispose();
                    _lockSlim = null;
                }
            }
        }

        private IDictionary<VolumeImageLockPurposeFlags, int> FilterWithoutO3EFlag()
        {
            // Returns a copy taken while the caller holds the read lock. Any key whose bits
            // include O3E is dropped, alone or combined.
            return _lockDictionary.Where(x => ((int)x.Key & (int)VolumeImageLockPurposeFlags.O3E) == 0).ToDictionary(pair => pair.Key, pair => pair.Value);
        }
    }
}
