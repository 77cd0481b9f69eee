// Stand-in for the native dedupe volume manager engine, which can't be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// A dedupe volume over its file systems. Each record is a file of the file system that took it:
    /// a 4-byte reference count, the record's key (MD5 of its data), then the data. A record written
    /// with an encryption key is stored encrypted with it; its key is the MD5 of the encrypted data
    /// with bytes 8-11 (the metadata's integrity checksum) from the MD5 of the plain data, so a read
    /// tells it from a plain record and fails without the key (EncryptionKeyRequired) or with
    /// another one (KeyMismatch). Records with the same key are stored once when written with
    /// Modes.Deduplicate. Record ids carry the file system's device id (the region) in their top 12
    /// bits. Operations run at once and then call their completion; the results go to the cells
    /// that the caller gives (the result flags of the operation, then each record's code). A record read is checked against its key: a missing
    /// record fails with NotFound, one whose data no longer has its MD5 with ChecksumMismatch.
    /// </summary>
    public class DedupeVolume : IDisposable
    {
        /// <summary>
        /// Keys are MD5 hashes, so 16 bytes each; key buffers in ReadKeys, MatchKeys and IncRefs
        /// hold one key every 16 bytes.
        /// </summary>
        internal const uint KeyLength = 16;
        /// <summary>
        /// A record file's header is 20 bytes: the 4-byte reference count, then the 16-byte key.
        /// The data follows it, so a record's Size is its file length minus 20.
        /// </summary>
        private const int HeaderLength = 4 + (int)KeyLength;

        /// <summary>
        /// The size bits of a record's metadata Size; the bits above them (from bit 24) are the record's mode flags.
        /// </summary>
        private const uint SizeMask = 0x00FFFFFF;

        /// <summary>
        /// Guards the file system list, the three dictionaries and Mounted. Run holds it for a
        /// whole batch, so the records of one operation are handled one after another and
        /// operations don't interleave.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// List order matters: StoreRecord puts a record on the first file system with room, and
        /// TotalSize adds sizes up in this order.
        /// </summary>
        private readonly List<DedupeFileSystem> _fileSystems;
        /// <summary>
        /// The in-memory index from record id to its entry. BuildIndex fills it from the record
        /// files on Mount, RecalculateDedupCache and a reformat.
        /// </summary>
        private readonly Dictionary<ulong, RecordEntry> _records = new Dictionary<ulong, RecordEntry>();
        /// <summary>
        /// Maps a key's text to a record id for deduplication and MatchKeys. When two records share
        /// a key (written without Deduplicate), it holds the one indexed last.
        /// </summary>
        private readonly Dictionary<string, ulong> _recordsByKey = new Dictionary<string, ulong>();
        /// <summary>
        /// For each device id, the highest sequence number in use. StoreRecord adds one to it, and
        /// BuildIndex sets it to the highest found on disk, so new ids follow those already stored.
        /// </summary>
        private readonly Dictionary<ushort, ulong> _nextRecord = new Dictionary<ushort, ulong>();
        /// <summary>
        /// Changed with Interlocked outside the lock, so OutstandingOpsCount can be read while an
        /// operation holds the lock.
        /// </summary>
        private int _outstandingOps;
        private bool _disposed;

        /// <summary>
        /// The file systems are opened but not mounted; Mount must run before any record operation.
        /// </summary>
        internal DedupeVolume(VdDescriptor descriptor)
        {
            Descriptor = descriptor;
            // A null FileSystems list gives a volume with none. Each one goes through Open, so its
            // reformat rebuilds this volume's index.
            _fileSystems = (descriptor.FileSystems ?? new DfsDescriptor[0]).Select(Open).ToList();
        }

        public VdDescriptor Descriptor { get; private set; }

        public bool Mounted { get; private set; }

        public int OutstandingOpsCount
        {
            get { return _outstandingOps; }
        }

        public IEnumerable<DedupeFileSystem> FileSystems
        {
            get
            {
                lock (_lock)
                {
                    // Returns a copy made under the lock, so callers can enumerate it while
                    // AddFilesystem changes the list.
                    return _fileSystems.ToList();
                }
            }
        }

        /// <summary>
        /// Static: it touches no volume and no disk. It reads each record's size from the incoming
        /// metadata and overwrites that entry with metadata computed from the data. For example,
        /// sizes 10 and 6 take bytes 0-9, then 10-15, of data. Each entry then gets the first 8 MD5
        /// bytes as DedupeHash, bytes 8-11 as IntegrityChecksum, and the length as Size.
        /// </summary>
        public static unsafe void ComputeRecordMetadata(byte* data, DvmMetadataRecord* metadata, uint recordCount)
        {
            // Records lie one after another; each record's size is the one its metadata gives (its size bits).
            var offset = 0L;
            for (var index = 0; index < recordCount; index++)
            {
                // The mask keeps the mode flags out of the length. The rewritten entry holds only
                // the size, so the flags are dropped.
                var bytes = Copy(data + offset, metadata[index].Size & SizeMask);
                metadata[index] = MakeMetadata(ComputeKey(bytes), (uint)bytes.Length);
                offset += bytes.Length;
            }
        }

        /// <summary>
        /// Static: it turns packed raw records, as ReadRawRecords gives them, into plain data with
        /// plain metadata. A single offset places each record in both buffers and moves on by the
        /// output length of that record.
        /// </summary>
        public static unsafe void ReadRecordData(byte* input, byte* output, DvmMetadataRecord* inputMetadata, DvmMetadataRecord* outputMetadata, CryptographicKey key, uint recordCount)
        {
            // The raw form is the stored data: an encrypted record's is decrypted with the key.
            var offset = 0L;
            for (var index = 0; index < recordCount; index++)
            {
                var bytes = Copy(input + offset, inputMetadata[index].Size & SizeMask);
                var recordKey = ComputeKey(bytes);
                // A DedupeHash of 0 leaves nothing to check against. Otherwise the first 8 bytes
                // of the stored data's MD5 must equal it.
                if (inputMetadata[index].DedupeHash != 0 && MakeMetadata(recordKey, (uint)bytes.Length).DedupeHash != inputMetadata[index].DedupeHash)
                {
                    throw new DedupeVolumeManagerException(ResultCodes.ChecksumMismatch | ResultCodes.DataIntegrityViolation, string.Format(CultureInfo.InvariantCulture, "Record {0} does not match its metadata", index));
                }

                // An encrypted record's key is the MD5 of its stored bytes with bytes 8-11 taken
                // from the plain data's MD5. Splicing in IntegrityChecksum rebuilds that key, so
                // Decode can tell whether the data is encrypted. With no metadata, the computed
                // key is used as it is, and Decode treats the data as plain.
                bytes = Decode(bytes, inputMetadata[index].DedupeHash != 0 ? WithChecksum(recordKey, inputMetadata[index].IntegrityChecksum) : recordKey, key);
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, new IntPtr(output + offset), bytes.Length);
                // The output metadata describes the decoded data, not the stored bytes.
                outputMetadata[index] = MakeMetadata(ComputeKey(bytes), (uint)bytes.Length);
                offset += bytes.Length;
            }
        }

        /// <summary>
        /// Only checks that every file system's data directory exists. It needs no mount, so it can
        /// run before Mount.
        /// </summary>
        public void ThrowIfNotAvailable()
        {
            foreach (var fileSystem in FileSystems)
            {
                if (!Directory.Exists(fileSystem.Descriptor.DataPath))
                {
                    throw new DedupeVolumeManagerOfflineException(string.Format(CultureInfo.InvariantCulture, "Volume {0}: file system {1} in '{2}' can't be reached", Descriptor.VolumeId, fileSystem.FileSystemDeviceId, fileSystem.Descriptor.DataPath));
                }
            }
        }

        /// <summary>
        /// A second call while mounted does nothing. Mounted is set only after every file system
        /// has mounted and the index is built, so a throw leaves the volume unmounted.
        /// </summary>
        public void Mount()
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                if (Mounted)
                {
                    return;
                }

                foreach (var fileSystem in _fileSystems)
                {
                    fileSystem.Mount();
                }

                BuildIndex(null, null);
                Mounted = true;
            }
        }

        /// <summary>
        /// Unmount doesn't clear the index. Record operations fail with NotMounted until a later
        /// Mount rebuilds the index from disk.
        /// </summary>
        public void Unmount()
        {
            lock (_lock)
            {
                foreach (var fileSystem in _fileSystems)
                {
                    fileSystem.Unmount();
                }

                Mounted = false;
            }
        }

        /// <summary>
        /// Device ids must be unique because they form the top bits of record ids and key
        /// _nextRecord. The new file system is mounted and added last, so it takes records only
        /// once the earlier ones are full. The index isn't rebuilt here.
        /// </summary>
        public void AddFilesystem(DfsDescriptor descriptor)
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                if (_fileSystems.Any(x => x.FileSystemDeviceId == descriptor.FileSystemDeviceId))
                {
                    throw new DedupeVolumeManagerException(ResultCodes.AlreadyExists, string.Format(CultureInfo.InvariantCulture, "Volume {0} already has file system {1}", Descriptor.VolumeId, descriptor.FileSystemDeviceId));
                }

                var fileSystem = Open(descriptor);
                fileSystem.Mount();
                _fileSystems.Add(fileSystem);
                // Keeps the descriptor's array in step with the list, in the same order.
                Descriptor.FileSystems = _fileSystems.Select(x => x.Descriptor).ToArray();
            }
        }

        /// <summary>
        /// Built from the in-memory index, not from disk.
        /// </summary>
        public VolumeStatistics GetStatistics()
        {
            lock (_lock)
            {
                var statistics = new VolumeStatistics();
                foreach (var fileSystem in _fileSystems)
                {
                    var entries = _records.Values.Where(x => x.FileSystem == fileSystem).ToList();
                    // A sector size of 0 is treated as 1, so the division below can't fail.
                    var sectorSize = Math.Max(1u, fileSystem.SectorSize);
                    statistics.FileSystems.Add(new FileSystemStatistics
                    {
                        FileSystemDeviceId = fileSystem.FileSystemDeviceId,
                        TotalSectors = fileSystem.TotalSectors,
                        AllocatedSectors = (ulong)entries.Sum(x => (long)((x.Size + sectorSize - 1) / sectorSize)),
                        SectorSize = fileSystem.SectorSize,
                        TotalRecords = fileSystem.TotalRecords,
                        AllocatedRecords = (ulong)entries.Count
                    });
                }

                statistics.UniqueRecords = (ulong)_records.Count;
                // Deduplicated writes count once per reference. A 100-byte record with 3
                // references adds 3 to TotalRecords, 100 to TotalBytesStored and 300 to
                // TotalBytesWritten.
                statistics.TotalRecords = (ulong)_records.Values.Sum(x => (long)x.References);
                statistics.TotalBytesStored = (ulong)_records.Values.Sum(x => (long)x.Size);
                statistics.TotalBytesWritten = (ulong)_records.Values.Sum(x => (long)x.Size * x.References);
                return statistics;
            }
        }

        /// <summary>
        /// Only checks the mount: GetStatistics already computes everything when it is called.
        /// </summary>
        public void RefreshStatistics()
        {
            ThrowIfNotMounted();
        }

        /// <summary>
        /// Only checks the mount: StoreRecord and ChangeReferences close each record file once it
        /// is written.
        /// </summary>
        public void Flush()
        {
            ThrowIfNotMounted();
        }

        /// <summary>
        /// Rebuilds the whole index from the record files under the lock, reporting progress
        /// through the callback.
        /// </summary>
        public void RecalculateDedupCache(Action<object, double> progressCallback, object state)
        {
            lock (_lock)
            {
                ThrowIfNotMounted();
                BuildIndex(progressCallback, state);
            }
        }

        /// <summary>
        /// Copies recordCount fixed-size records from data, each at index × recordSize, and writes
        /// each record's new or deduplicated id back into recordIds. Only the Deduplicate bit of
        /// modes is read.
        /// </summary>
        public unsafe void WriteRecords(byte* data, ulong* recordIds, uint modes, uint recordSize, uint recordCount, CryptographicKey key, OperationCompletion completion, object operationData, ulong* result, ulong* recordResults)
        {
            Run(completion, operationData, result, recordResults, recordCount, index =>
            {
                var bytes = Copy(data + ((long)index * recordSize), recordSize);
                var recordKey = ComputeKey(bytes);
                if (key != null)
                {
                    // The nonce comes from the plain data's checksum, so Decode can rebuild it
                    // from the stored key alone.
                    bytes = key.Transform(bytes, Nonce(recordKey));
                    // The stored key is the hash of the encrypted bytes, with the plain checksum
                    // spliced into bytes 8-11 for Decode and for ReadRecordData's metadata.
                    recordKey = WithChecksum(ComputeKey(bytes), Checksum(recordKey));
                }

                // Deduplication matches whole keys, so a plain copy and an encrypted copy of the
                // same data are stored apart.
                recordIds[index] = StoreRecord(bytes, recordKey, (modes & (uint)Modes.Deduplicate) != 0);
            });
        }

        /// <summary>
        /// Fills fixed-size slots of recordSize bytes. A record id of 0 gives a slot of zeros;
        /// longer data is cut to the slot, and shorter data is padded with zeros. For example, 6
        /// bytes in an 8-byte slot give the 6 bytes and 2 zeros.
        /// </summary>
        public unsafe void ReadRecords(byte* data, ulong* recordIds, uint recordSize, uint recordCount, CryptographicKey key, OperationCompletion completion, object operationData, ulong* result, ulong* recordResults)
        {
            Run(completion, operationData, result, recordResults, recordCount, index =>
            {
                // The entry's key is passed so that Decode can tell a plain record from an
                // encrypted one.
                var bytes = recordIds[index] == 0 ? new byte[0] : Decode(LoadRecord(recordIds[index]), GetEntry(recordIds[index]).Key, key);
                var target = data + ((long)index * recordSize);
                var length = Math.Min(bytes.Length, (int)recordSize);
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, new IntPtr(target), length);
                for (var position = length; position < recordSize; position++)
                {
                    target[position] = 0;
                }
            });
        }

        public unsafe void DeleteRecords(ulong* recordIds, uint recordCount, OperationCompletion completion, object operationData, ulong* result, ulong* recordResults)
        {
            // Each id loses one reference. At zero its file and index entries go; ids not in the
            // index fail with NotFound.
            Run(completion, operationData, result, recordResults, recordCount, index => ChangeReferences(recordIds[index], -1, null));
        }

        public unsafe void ReadRecordMetadata(ulong* recordIds, byte* metadata, uint recordCount, OperationCompletion completion, object operationData, ulong* result, ulong* recordResults)
        {
            // Each entry is a RecordRawMetadata: the record's id, its metadata and its reference count.
            var records = (RecordRawMetadata*)metadata;
            Run(completion, operationData, result, recordResults, recordCount, index =>
            {
                // The metadata is kept in the record's file, so it is read with the record.
                var entry = GetEntry(recordIds[index]);
                // The data is discarded. The load still fails with NotFound or ChecksumMismatch
                // when the file is missing or no longer matches its key.
                LoadRecord(recordIds[index]);
                records[index].RecordId = recordIds[index];
                *(DvmMetadataRecord*)&records[index].RecordMetadata = MakeMetadata(entry.Key, entry.Size);
                records[index].References = entry.References;
            });
        }

        /// <summary>
        /// Gives the stored bytes as they are: encrypted records stay encrypted. The capacity is
        /// recordSize × recordCount.
        /// </summary>
        public unsafe void ReadRawRecords(byte* data, ulong* recordIds, DvmMetadataRecord* metadata, uint* rawDataSize, uint recordSize, uint recordCount, OperationCompletion completion, object operationData, ulong* result, ulong* recordResults)
        {
            // Raw records are packed one after another; rawDataSize gets their total size.
            var offset = 0L;
            var capacity = (long)recordSize * recordCount;
            Run(completion, operationData, result, recordResults, recordCount, index =>
            {
                var entry = GetEntry(recordIds[index]);
                var bytes = LoadRecord(recordIds[index]);
                // For example, recordSize 8 and two 10-byte records give a capacity of 16. The
                // first fits, the second fails with BadInputParameters, and rawDataSize stays 10.
                if (offset + bytes.Length > capacity)
                {
                    throw new DedupeVolumeManagerException(ResultCodes.BadInputParameters, "The data buffer is too small for the raw records");
                }

                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, new IntPtr(data + offset), bytes.Length);
                metadata[index] = MakeMetadata(entry.Key, entry.Size);
                offset += bytes.Length;
                *rawDataSize = (uint)offset;
            });
        }

        /// <summary>
        /// The reverse of ReadRawRecords: packed stored bytes go back in as records, always
        /// deduplicated, with their new ids written to recordIds.
        /// </summary>
        public unsafe void WriteRawRecords(byte* data, ulong* recordIds, DvmMetadataRecord* metadata, uint recordCount, OperationCompletion completion, object operationData, ulong* result, ulong* recordResults)
        {
            var offset = 0L;
            Run(completion, operationData, result, recordResults, recordCount, index =>
            {
                var bytes = Copy(data + offset, metadata[index].Size & SizeMask);
                // The offset moves on before the check, so a record that fails still skips its
                // bytes and the next one is read from its own place.
                offset += bytes.Length;
                var key = ComputeKey(bytes);
                if (metadata[index].DedupeHash != 0 && MakeMetadata(key, (uint)bytes.Length).DedupeHash != metadata[index].DedupeHash)
                {
                    throw new DedupeVolumeManagerException(ResultCodes.ChecksumMismatch, "The raw record does not match its metadata");
                }

                // Splicing in IntegrityChecksum restores an encrypted record's key as WriteRecords
                // made it; without metadata the plain hash is the key.
                recordIds[index] = StoreRecord(bytes, metadata[index].DedupeHash != 0 ? WithChecksum(key, metadata[index].IntegrityChecksum) : key, true);
            });
        }

        public unsafe void ReadKeys(ulong* recordIds, byte* keys, uint recordCount, OperationCompletion completion, object operationData, ulong* result, ulong* recordResults)
        {
            Run(completion, operationData, result, recordResults, recordCount, index =>
            {
                var entry = GetEntry(recordIds[index]);
                // Copies the whole stored key, including the spliced checksum bytes of an
                // encrypted record.
                System.Runtime.InteropServices.Marshal.Copy(entry.Key, 0, new IntPtr(keys + ((long)index * KeyLength)), (int)KeyLength);
            });
        }

        /// <summary>
        /// Each key's record id goes to recordIds, 0 where no stored record has that key.
        /// </summary>
        public unsafe void MatchKeys(byte* keys, ulong* recordIds, uint recordCount, OperationCompletion completion, object operationData, ulong* result, ulong* recordResults)
        {
            Run(completion, operationData, result, recordResults, recordCount, index =>
            {
                ulong recordId;
                // The key is looked up by its text, the same form StoreRecord indexes.
                recordIds[index] = _recordsByKey.TryGetValue(KeyText(Copy(keys + ((long)index * KeyLength), KeyLength)), out recordId) ? recordId : 0;
            });
        }

        /// <summary>
        /// Adds a reference to each record; with keys, a record whose key differs fails with KeyMismatch.
        /// </summary>
        public unsafe void IncRefs(ulong* recordIds, byte* keys, uint recordCount, OperationCompletion completion, object operationData, ulong* result, ulong* recordResults)
        {
            Run(completion, operationData, result, recordResults, recordCount, index =>
                ChangeReferences(recordIds[index], 1, keys == null ? null : Copy(keys + ((long)index * KeyLength), KeyLength)));
        }

        /// <summary>
        /// Unmounts and marks the volume disposed. Later calls of Mount or AddFilesystem fail with
        /// NotMounted, and a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                Unmount();
                _disposed = true;
            }
        }

        /// <summary>
        /// The first file system in list order; it needs a mounted volume with at least one file
        /// system.
        /// </summary>
        internal DedupeFileSystem FirstFileSystem
        {
            get
            {
                ThrowIfNotMounted();
                var fileSystem = FileSystems.FirstOrDefault();
                if (fileSystem == null)
                {
                    throw new DedupeVolumeManagerException(ResultCodes.NotFound, string.Format(CultureInfo.InvariantCulture, "Volume {0} has no file system", Descriptor.VolumeId));
                }

                return fileSystem;
            }
        }

        /// <summary>
        /// The first file system, in list order, whose file for fileId exists; null when none has
        /// it.
        /// </summary>
        internal DedupeFileSystem FindRpfsFileSystem(ulong fileId)
        {
            ThrowIfNotMounted();
            return FileSystems.FirstOrDefault(x => File.Exists(x.GetRpfsFilePath(fileId)));
        }

        /// <summary>
        /// A length of 0 gives an empty array without reading from source.
        /// </summary>
        private static unsafe byte[] Copy(byte* source, uint length)
        {
            var bytes = new byte[length];
            if (length > 0)
            {
                System.Runtime.InteropServices.Marshal.Copy(new IntPtr(source), bytes, 0, (int)length);
            }

            return bytes;
        }

        private static byte[] ComputeKey(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        /// <summary>
        /// The part of a key that the metadata calls its integrity checksum: that of the record's plain data.
        /// </summary>
        private static uint Checksum(byte[] key)
        {
            // Bytes 8-11 of the key, read in the machine's byte order.
            return BitConverter.ToUInt32(key, 8);
        }

        private static byte[] WithChecksum(byte[] key, uint checksum)
        {
            // Changes the given key array in place and returns it. Callers pass arrays fresh from
            // ComputeKey, so no stored key is changed.
            Buffer.BlockCopy(BitConverter.GetBytes(checksum), 0, key, 8, 4);
            return key;
        }

        /// <summary>
        /// Where the counter of a record's encryption starts: the MD5 of its plain data's checksum.
        /// </summary>
        private static byte[] Nonce(byte[] key)
        {
            // Depends only on the plain checksum, so records whose plain hashes share bytes 8-11
            // get the same nonce.
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(BitConverter.GetBytes(Checksum(key)));
            }
        }

        /// <summary>
        /// The plain data of a stored record: data that has the checksum of the record's key is plain,
        /// other data is encrypted and is decrypted with the key, which must give data with that checksum.
        /// </summary>
        private static byte[] Decode(byte[] stored, byte[] recordKey, CryptographicKey key)
        {
            // Plain data hashes to its own key's checksum. Encrypted data's own hash bytes 8-11
            // were replaced by the plain checksum, so it normally fails this test.
            if (Checksum(ComputeKey(stored)) == Checksum(recordKey))
            {
                return stored;
            }

            if (key == null)
            {
                throw new DedupeVolumeManagerException(ResultCodes.EncryptionKeyRequired, "The record is encrypted and no key was given");
            }

            // The same Transform and nonce that encrypted the record decrypt it; a wrong key gives
            // data whose checksum doesn't match.
            var plain = key.Transform(stored, Nonce(recordKey));
            if (Checksum(ComputeKey(plain)) != Checksum(recordKey))
            {
                throw new DedupeVolumeManagerException(ResultCodes.KeyMismatch, "The record is encrypted with another key");
            }

            return plain;
        }

        private static string KeyText(byte[] key)
        {
            // Hyphen-separated hex pairs. It is used as the dictionary key and to compare keys,
            // since byte arrays compare by reference.
            return BitConverter.ToString(key);
        }

        /// <summary>
        /// DedupeHash is key bytes 0-7 and IntegrityChecksum bytes 8-11; bytes 12-15 appear in no
        /// metadata.
        /// </summary>
        private static DvmMetadataRecord MakeMetadata(byte[] key, uint size)
        {
            return new DvmMetadataRecord
            {
                DedupeHash = BitConverter.ToUInt64(key, 0),
                IntegrityChecksum = BitConverter.ToUInt32(key, 8),
                Size = size
            };
        }

        /// <summary>
        /// Calls perRecord for every index, even after failures, and stores each record's code. The
        /// result is the bitwise OR of all codes, so one failed record shows in the result while
        /// the others still succeed. The completion is called on the caller's thread after the lock
        /// is released.
        /// </summary>
        private unsafe void Run(OperationCompletion completion, object operationData, ulong* result, ulong* recordResults, uint recordCount, Action<uint> perRecord)
        {
            Interlocked.Increment(ref _outstandingOps);
            var code = ResultCodes.OK;
            try
            {
                lock (_lock)
                {
                    // Throwing here skips the records, the result and the completion; the finally
                    // still lowers the counter.
                    ThrowIfNotMounted();
                    for (uint index = 0; index < recordCount; index++)
                    {
                        var recordCode = ResultCodes.OK;
                        try
                        {
                            perRecord(index);
                        }
                        catch (DedupeVolumeManagerException ex)
                        {
                            // Only these two exception types become record codes. Any other one
                            // leaves the loop, with the codes of earlier records already written.
                            recordCode = ex.Result;
                        }
                        catch (IOException)
                        {
                            recordCode = ResultCodes.IoError;
                        }

                        recordResults[index] = (ulong)recordCode;
                        code |= recordCode;
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref _outstandingOps);
            }

            *result = (ulong)code;
            if (completion != null)
            {
                completion(this, operationData);
            }
        }

        private ulong StoreRecord(byte[] data, byte[] key, bool deduplicate)
        {
            ulong recordId;
            // A hit adds a reference to the existing record and writes no new file.
            if (deduplicate && _recordsByKey.TryGetValue(KeyText(key), out recordId))
            {
                ChangeReferences(recordId, 1, null);
                return recordId;
            }

            // The total counts all record data on the volume, without headers. For example, with
            // file systems of 100 and 200 bytes, 90 stored and 20 new, 110 exceeds 100 but fits
            // 300, so the second file system takes the record.
            var stored = (ulong)_records.Values.Sum(x => (long)x.Size);
            var fileSystem = _fileSystems.FirstOrDefault(x => stored + (ulong)data.Length <= TotalSize(x));
            if (fileSystem == null)
            {
                throw new DedupeVolumeManagerException(ResultCodes.Full, string.Format(CultureInfo.InvariantCulture, "Volume {0} is full", Descriptor.VolumeId));
            }

            ulong next;
            // A device with no records yet reads 0, so its first record's sequence number is 1.
            _nextRecord.TryGetValue(fileSystem.FileSystemDeviceId, out next);
            next++;
            _nextRecord[fileSystem.FileSystemDeviceId] = next;
            // The device id takes bits 52 and up, the sequence the low 52 bits. Device 3 with
            // sequence 5 gives 0x30000000000005.
            recordId = ((ulong)fileSystem.FileSystemDeviceId << 52) | next;

            // CreateNew throws an IOException when the file already exists, and Run turns that
            // into IoError.
            using (var stream = new FileStream(fileSystem.GetRecordPath(recordId), FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(BitConverter.GetBytes(1u), 0, 4);
                stream.Write(key, 0, key.Length);
                stream.Write(data, 0, data.Length);
            }

            // The index changes only after the file is written, so a failed write leaves the index
            // as it was.
            _records[recordId] = new RecordEntry { FileSystem = fileSystem, Key = key, Size = (uint)data.Length, References = 1 };
            _recordsByKey[KeyText(key)] = recordId;
            return recordId;
        }

        /// <summary>
        /// A file system of this volume; after its reformat, the index of a mounted volume is read again from the records on disk.
        /// </summary>
        private DedupeFileSystem Open(DfsDescriptor descriptor)
        {
            // The handler takes the lock itself, so it must not be raised while another thread
            // waits on this volume with the lock held.
            var fileSystem = new DedupeFileSystem(descriptor);
            fileSystem.Reformatted += () =>
            {
                lock (_lock)
                {
                    if (Mounted)
                    {
                        BuildIndex(null, null);
                    }
                }
            };
            return fileSystem;
        }

        /// <summary>
        /// Sums the sizes of the file systems up to and including the one given, in list order.
        /// </summary>
        private ulong TotalSize(DedupeFileSystem fileSystem)
        {
            // A file system takes records while the volume's stored bytes fit the file systems up to it.
            var total = 0UL;
            foreach (var candidate in _fileSystems)
            {
                total += candidate.Size;
                if (candidate == fileSystem)
                {
                    break;
                }
            }

            return total;
        }

        /// <summary>
        /// Ids missing from the index, 0 among them, fail with NotFound.
        /// </summary>
        private RecordEntry GetEntry(ulong recordId)
        {
            RecordEntry entry;
            if (!_records.TryGetValue(recordId, out entry))
            {
                throw new DedupeVolumeManagerException(ResultCodes.NotFound, string.Format(CultureInfo.InvariantCulture, "Record 0x{0:x} not found", recordId));
            }

            return entry;
        }

        /// <summary>
        /// Strips the 20-byte header and checks the data against the key. A file shorter than the
        /// header gives empty data.
        /// </summary>
        private byte[] LoadRecord(ulong recordId)
        {
            var entry = GetEntry(recordId);
            var path = entry.FileSystem.GetRecordPath(recordId);
            if (!File.Exists(path))
            {
                throw new DedupeVolumeManagerException(ResultCodes.NotFound, string.Format(CultureInfo.InvariantCulture, "Record 0x{0:x} is missing", recordId));
            }

            var bytes = File.ReadAllBytes(path);
            var data = new byte[Math.Max(0, bytes.Length - HeaderLength)];
            Buffer.BlockCopy(bytes, HeaderLength, data, 0, data.Length);
            // The entry's checksum is spliced in first, so an encrypted record matches its key;
            // the check covers bytes 0-7 and 12-15 of the hash.
            if (KeyText(WithChecksum(ComputeKey(data), Checksum(entry.Key))) != KeyText(entry.Key))
            {
                throw new DedupeVolumeManagerException(ResultCodes.ChecksumMismatch | ResultCodes.DataIntegrityViolation, string.Format(CultureInfo.InvariantCulture, "Record 0x{0:x} does not match its key", recordId));
            }

            return data;
        }

        /// <summary>
        /// The key check comes before any change. The count can't go below zero.
        /// </summary>
        private void ChangeReferences(ulong recordId, int change, byte[] key)
        {
            var entry = GetEntry(recordId);
            if (key != null && KeyText(key) != KeyText(entry.Key))
            {
                throw new DedupeVolumeManagerException(ResultCodes.KeyMismatch, string.Format(CultureInfo.InvariantCulture, "Record 0x{0:x} has another key", recordId));
            }

            var path = entry.FileSystem.GetRecordPath(recordId);
            entry.References = (uint)Math.Max(0, (long)entry.References + change);
            // At zero the file and both index entries are removed; otherwise only the 4-byte count
            // at the start of the file is rewritten.
            if (entry.References == 0)
            {
                File.Delete(path);
                _records.Remove(recordId);
                _recordsByKey.Remove(KeyText(entry.Key));
                return;
            }

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write))
            {
                stream.Write(BitConverter.GetBytes(entry.References), 0, 4);
            }
        }

        /// <summary>
        /// Clears the index, then reads the header of every .rec file on every file system. File
        /// names are record ids in hex.
        /// </summary>
        private void BuildIndex(Action<object, double> progressCallback, object state)
        {
            _records.Clear();
            _recordsByKey.Clear();
            _nextRecord.Clear();
            var files = _fileSystems.SelectMany(x => Directory.GetFiles(x.RecordsPath, "*.rec").Select(path => new { FileSystem = x, Path = path })).ToList();
            var done = 0;
            foreach (var file in files)
            {
                var recordId = ulong.Parse(Path.GetFileNameWithoutExtension(file.Path), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var header = new byte[HeaderLength];
                long length;
                using (var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read))
                {
                    length = stream.Length;
                    // Files shorter than the header are skipped and don't count toward progress.
                    if (stream.Read(header, 0, HeaderLength) != HeaderLength)
                    {
                        continue;
                    }
                }

                var key = new byte[KeyLength];
                Buffer.BlockCopy(header, 4, key, 0, (int)KeyLength);
                // The reference count and the key come from the header, and the size from the file
                // length.
                _records[recordId] = new RecordEntry { FileSystem = file.FileSystem, Key = key, Size = (uint)(length - HeaderLength), References = BitConverter.ToUInt32(header, 0) };
                _recordsByKey[KeyText(key)] = recordId;

                ulong next;
                _nextRecord.TryGetValue(file.FileSystem.FileSystemDeviceId, out next);
                // The low 52 bits are the sequence number; keeping the largest makes StoreRecord's
                // next id follow it.
                _nextRecord[file.FileSystem.FileSystemDeviceId] = Math.Max(next, recordId & 0xFFFFFFFFFFFFFUL);

                done++;
                // Progress is reported every 1000 records as the fraction done, then always once
                // as 1.0 at the end.
                if (progressCallback != null && done % 1000 == 0)
                {
                    progressCallback(state, (double)done / files.Count);
                }
            }

            if (progressCallback != null)
            {
                progressCallback(state, 1.0);
            }
        }

        /// <summary>
        /// A disposed volume is reported as NotMounted.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new DedupeVolumeManagerException(ResultCodes.NotMounted, string.Format(CultureInfo.InvariantCulture, "Volume {0} was closed", Descriptor.VolumeId));
            }
        }

        private void ThrowIfNotMounted()
        {
            if (!Mounted)
            {
                throw new DedupeVolumeManagerException(ResultCodes.NotMounted, string.Format(CultureInfo.InvariantCulture, "Volume {0} is not mounted", Descriptor.VolumeId));
            }
        }

        /// <summary>
        /// Mutable: ChangeReferences updates References in place, and the index and GetStatistics
        /// read it.
        /// </summary>
        private sealed class RecordEntry
        {
            public DedupeFileSystem FileSystem;
            public byte[] Key;
            public uint Size;
            public uint References;
        }
    }
}
