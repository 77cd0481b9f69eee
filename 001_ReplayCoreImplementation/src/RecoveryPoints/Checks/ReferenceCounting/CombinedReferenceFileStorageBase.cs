/*
 * Keeps each reference count in a two-byte slot and moves counts of 65535 or more into an
 * in-memory dictionary, writing 65535 to the slot as a marker. Read and Write turn a record offset
 * into a byte offset and route each value to the slot or the dictionary. Derived classes supply
 * the raw two-byte ReadInternal and WriteInternal.
 */
using System.Collections.Concurrent;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    public abstract class CombinedReferenceFileStorageBase : ReferenceFileStorageBase<ushort>
    {
        private const ushort MaxUshortValue = 65535;

        #region Fields

        /// <summary>
        /// Keyed by record offset and held only in memory, so counts of 65535 and above are not in
        /// the file itself.
        /// </summary>
        private readonly ConcurrentDictionary<long, ulong> _externalStorage;

        #endregion //Fields

        protected CombinedReferenceFileStorageBase(IRepositoryFile repositoryFile, FileStorageConfiguration fileStorageConfiguration) 
            : base(repositoryFile, fileStorageConfiguration)
        {
            _externalStorage = new ConcurrentDictionary<long, ulong>();
        }

        public override ulong Read(long offset)
        {
            // Each slot is two bytes wide, so record offset 10 reads bytes 20 and 21.
            ushort value = ReadInternal(offset * 2);
            if (value == MaxUshortValue)
            {
                return _externalStorage[offset];
            }

            return value;
        }

        public override void Write(long offset, ulong value)
        {
            // 65535 itself also goes to the dictionary, so a slot holding 65535 is always read as
            // the marker.
            if (value >= MaxUshortValue)
            {
                _externalStorage[offset] = value;
                WriteInternal(offset * 2, MaxUshortValue);
            }
            else
            {
                WriteInternal(offset * 2, (ushort) value);
            }
        }
    }
}
