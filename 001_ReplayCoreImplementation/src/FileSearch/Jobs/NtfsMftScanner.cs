/*
 * Reads the boot sector through the read delegate, checks that it is NTFS and works out the
 * cluster and record sizes that every later read needs. It then reads record 0, the table's own
 * record, whose unnamed $DATA run list gives the extents the table lies in. Those extents are read
 * in batches of up to 1 MiB, and each valid, in-use base record becomes a name, parent record,
 * size and time keyed by its record number. Paths are built only after every record is held,
 * because a parent may lie after its child in the table, and they follow the parent links up to
 * record 5.
 */
namespace Replay.Core.Implementation.FileSearch.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Lists the files of an NTFS volume by reading its master file table ($MFT) directly from the volume's bytes,
    /// without mounting it: every in-use record gives a name, the record of its parent directory, its size and its
    /// last write time; the paths are then built by walking up the parents to the root directory.
    /// </summary>
    public sealed class NtfsMftScanner
    {
        /// <summary>
        /// The record number of the root directory.
        /// </summary>
        private const long RootRecordNumber = 5;

        /// <summary>
        /// These are NTFS attribute type codes, and EndOfAttributes marks the end of a record's
        /// attribute list.
        /// </summary>
        private const uint StandardInformationAttribute = 0x10;
        private const uint FileNameAttribute = 0x30;
        private const uint DataAttribute = 0x80;
        private const uint EndOfAttributes = 0xFFFFFFFF;

        /// <summary>
        /// Batches of 1 MiB bound the size of each read call. For example, one batch holds 1024
        /// records of 1024 bytes.
        /// </summary>
        private const int MftBatchSize = 1024 * 1024;

        private readonly Func<long, int, byte[]> _read;

        /// <summary>
        /// ReadGeometry sets these from the boot sector, and they stay zero until ScanFiles has
        /// called it. Every table offset and every record cut depends on them.
        /// </summary>
        private int _bytesPerCluster;
        private int _recordSize;

        /// <param name="read">Reads the given number of bytes of the volume from the given offset.</param>
        public NtfsMftScanner(Func<long, int, byte[]> read)
        {
            _read = read;
        }

        /// <summary>
        /// Gets whether the volume's boot sector is that of NTFS.
        /// </summary>
        public static bool IsNtfs(byte[] bootSector)
        {
            // The OEM id at byte 3 is compared as four ASCII characters.
            return bootSector != null && bootSector.Length >= 512 && Encoding.ASCII.GetString(bootSector, 3, 4) == "NTFS";
        }

        /// <summary>
        /// Lists the files (not the directories) of the volume; <paramref name="onRecord"/> is told of the number of
        /// records read so far.
        /// </summary>
        public IList<NtfsFileEntry> ScanFiles(CancellationToken cancellationToken, Action<long> onRecord = null)
        {
            var bootSector = _read(0, 512);
            if (!IsNtfs(bootSector))
            {
                throw new InvalidDataException("The volume is not an NTFS volume.");
            }

            ReadGeometry(bootSector);

            // The boot sector holds the table's first cluster at 0x30. For example, cluster 786432
            // with 4096-byte clusters puts the table at byte 3221225472.
            var mftOffset = (long)BitConverter.ToUInt64(bootSector, 0x30) * _bytesPerCluster;
            // Record 0 describes the table itself and is read alone, before the table's extents
            // are known.
            var mftRecord = ReadRecord(_read(mftOffset, _recordSize));
            if (mftRecord == null)
            {
                throw new InvalidDataException("The first record of the master file table is not valid.");
            }

            var mftExtents = GetDataRuns(mftRecord);

            var records = new Dictionary<long, RecordInfo>();
            // Record numbers carry on across extents, so the first record of the second extent
            // follows the last record of the first.
            long recordNumber = 0;
            foreach (var extent in mftExtents)
            {
                var extentOffset = extent.Item1 * _bytesPerCluster;
                var extentLength = extent.Item2 * _bytesPerCluster;
                for (long done = 0; done < extentLength; done += MftBatchSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The last batch of an extent may be short. For example, an extent of 2.5 MiB
                    // is read as batches of 1, 1 and 0.5 MiB.
                    var batchLength = (int)Math.Min(MftBatchSize, extentLength - done);
                    var batch = _read(extentOffset + done, batchLength);
                    // Only whole records are cut out, and a tail shorter than a record is ignored.
                    for (var position = 0; position + _recordSize <= batch.Length; position += _recordSize)
                    {
                        var record = new byte[_recordSize];
                        Buffer.BlockCopy(batch, position, record, 0, _recordSize);
                        var info = ParseRecord(ReadRecord(record));
                        if (info != null)
                        {
                            records[recordNumber] = info;
                        }

                        recordNumber++;
                    }

                    if (onRecord != null)
                    {
                        // Called once for each batch, not for each record.
                        onRecord(recordNumber);
                    }
                }
            }

            var result = new List<NtfsFileEntry>();
            foreach (var pair in records)
            {
                if (pair.Value.IsDirectory || pair.Key < 16)
                {
                    // Directories and the metadata files of NTFS ($MFT, $LogFile, ...) are not listed.
                    continue;
                }

                var path = BuildPath(pair.Key, records);
                // A file with a null path is left out of the result.
                if (path != null)
                {
                    result.Add(new NtfsFileEntry(path, pair.Value.Size, pair.Value.LastWriteTime));
                }
            }

            return result;
        }

        private static string BuildPath(long recordNumber, IDictionary<long, RecordInfo> records)
        {
            // Names are gathered from the file up to the root and reversed at the end. For
            // example, record 40 "a.txt" with parent 30 "Docs", whose parent is 5, gives
            // "Docs\a.txt".
            var names = new List<string>();
            var current = recordNumber;
            var visited = new HashSet<long>();
            // The root's own name is never added, so a file directly under the root gets just its
            // name.
            while (current != RootRecordNumber)
            {
                RecordInfo info;
                if (!visited.Add(current) || !records.TryGetValue(current, out info))
                {
                    // Orphaned or looping records have no path.
                    return null;
                }

                names.Add(info.Name);
                current = info.ParentRecordNumber;
            }

            names.Reverse();
            return string.Join("\\", names);
        }

        private void ReadGeometry(byte[] bootSector)
        {
            var bytesPerSector = BitConverter.ToUInt16(bootSector, 0x0B);
            var sectorsPerClusterValue = bootSector[0x0D];
            // Values above 0x80 encode a power of two, so 0xF4 gives 1 << 12, or 4096 sectors per
            // cluster. Smaller values are the count itself.
            var sectorsPerCluster = sectorsPerClusterValue > 0x80 ? 1 << (256 - sectorsPerClusterValue) : sectorsPerClusterValue;
            _bytesPerCluster = bytesPerSector * sectorsPerCluster;

            var clustersPerRecord = (sbyte)bootSector[0x40];
            // A negative byte gives the record size in bytes as a power of two, so -10 gives 1024.
            // A positive byte is a number of clusters.
            _recordSize = clustersPerRecord < 0 ? 1 << -clustersPerRecord : clustersPerRecord * _bytesPerCluster;

            // A zero in any of these fields gives a size of zero, which no offset or record cut
            // can use, so the scan stops here.
            if (_bytesPerCluster <= 0 || _recordSize <= 0)
            {
                throw new InvalidDataException("The boot sector of the NTFS volume is not valid.");
            }
        }

        /// <summary>
        /// Checks the signature of a record and undoes its update sequence; returns null for a record that is not valid.
        /// </summary>
        private static byte[] ReadRecord(byte[] record)
        {
            // A record needs at least 48 bytes to hold the fixed header fields read below and in
            // ParseRecord.
            if (record.Length < 48 || record[0] != 'F' || record[1] != 'I' || record[2] != 'L' || record[3] != 'E')
            {
                return null;
            }

            var usaOffset = BitConverter.ToUInt16(record, 0x04);
            var usaCount = BitConverter.ToUInt16(record, 0x06);
            // The update sequence array must lie within the record.
            if (usaOffset + (usaCount * 2) > record.Length)
            {
                return null;
            }

            // The first entry of the array is the number stamped into the last two bytes of each
            // 512-byte sector. The entries after it are the bytes that the stamp replaced.
            var sequenceNumber = BitConverter.ToUInt16(record, usaOffset);
            for (var i = 1; i < usaCount; i++)
            {
                // For i = 1 the sector end is bytes 510 and 511, for i = 2 bytes 1022 and 1023,
                // and so on.
                var sectorEnd = (i * 512) - 2;
                // Sectors that lie past the end of the record are not checked.
                if (sectorEnd + 2 > record.Length)
                {
                    break;
                }

                if (BitConverter.ToUInt16(record, sectorEnd) != sequenceNumber)
                {
                    // A torn write: the record cannot be trusted.
                    return null;
                }

                // Putting the saved bytes back restores the record's real content at each sector
                // end.
                record[sectorEnd] = record[usaOffset + (i * 2)];
                record[sectorEnd + 1] = record[usaOffset + (i * 2) + 1];
            }

            return record;
        }

        private static RecordInfo ParseRecord(byte[] record)
        {
            if (record == null)
            {
                return null;
            }

            var flags = BitConverter.ToUInt16(record, 0x16);
            // The low 48 bits of a file reference are the record number, and the high 16 bits, a
            // sequence count, are masked off.
            var baseRecord = BitConverter.ToUInt64(record, 0x20) & 0xFFFFFFFFFFFFUL;
            // Flag 0x01 marks a record as in use, and 0x02 marks a directory.
            if ((flags & 0x01) == 0 || baseRecord != 0)
            {
                // Not in use, or an extension of another record.
                return null;
            }

            var info = new RecordInfo { IsDirectory = (flags & 0x02) != 0 };
            // Holds the rank of the name taken so far. The starting -1 means no name yet, so the
            // first name found is always taken.
            var bestNamespace = -1;
            var hasData = false;

            foreach (var attribute in EnumerateAttributes(record))
            {
                var type = BitConverter.ToUInt32(record, attribute);
                // Only resident standard information and file name attributes are read, since only
                // their values lie inside this record.
                var nonResident = record[attribute + 0x08] != 0;
                var nameLength = record[attribute + 0x09];

                if (type == StandardInformationAttribute && !nonResident)
                {
                    var valueOffset = attribute + BitConverter.ToUInt16(record, attribute + 0x14);
                    // Offset 0x08 of the value holds the last modification time as a FILETIME.
                    info.LastWriteTime = FromFileTime(BitConverter.ToInt64(record, valueOffset + 0x08));
                }
                else if (type == FileNameAttribute && !nonResident)
                {
                    var valueOffset = attribute + BitConverter.ToUInt16(record, attribute + 0x14);
                    var nameSpace = record[valueOffset + 0x41];

                    // The DOS (8.3) name is the last choice; the Win32 or POSIX name is the one shown.
                    var rank = nameSpace == 2 ? 0 : 1;
                    // The strict comparison keeps the first name of the best rank. A DOS name seen
                    // first is replaced by a later Win32 or POSIX name, but not the other way
                    // round.
                    if (rank > bestNamespace)
                    {
                        bestNamespace = rank;
                        // The parent reference starts the value and is masked to its record
                        // number, like the base reference.
                        info.ParentRecordNumber = (long)(BitConverter.ToUInt64(record, valueOffset) & 0xFFFFFFFFFFFFUL);
                        var fileNameLength = record[valueOffset + 0x40];
                        // The name length counts UTF-16 characters, so twice as many bytes are
                        // decoded.
                        info.Name = Encoding.Unicode.GetString(record, valueOffset + 0x42, fileNameLength * 2);
                        // The size held in the file name attribute is taken only while no unnamed
                        // $DATA attribute has been seen, and such an attribute seen later
                        // overwrites it.
                        if (!hasData)
                        {
                            info.Size = (long)BitConverter.ToUInt64(record, valueOffset + 0x30);
                        }
                    }
                }
                else if (type == DataAttribute && nameLength == 0)
                {
                    // Only the unnamed data stream sets the size. A non-resident one holds its
                    // real size at 0x30, and a resident one holds its value length at 0x10.
                    hasData = true;
                    info.Size = nonResident
                        ? (long)BitConverter.ToUInt64(record, attribute + 0x30)
                        : BitConverter.ToUInt32(record, attribute + 0x10);
                }
            }

            // A record without a resident file name attribute has no name, so it is dropped.
            return info.Name == null ? null : info;
        }

        private static IEnumerable<int> EnumerateAttributes(byte[] record)
        {
            // Offset 0x14 of the record header gives the first attribute.
            var position = (int)BitConverter.ToUInt16(record, 0x14);
            while (position + 8 <= record.Length)
            {
                var type = BitConverter.ToUInt32(record, position);
                var length = (int)BitConverter.ToUInt32(record, position + 4);
                // A length of zero or less would never move position forward, and one that runs
                // past the record would read outside it, so either ends the list.
                if (type == EndOfAttributes || length <= 0 || position + length > record.Length)
                {
                    yield break;
                }

                yield return position;
                position += length;
            }
        }

        /// <summary>
        /// Decodes the run list of the unnamed $DATA attribute of a record into (first cluster, cluster count) extents.
        /// </summary>
        private static IList<Tuple<long, long>> GetDataRuns(byte[] record)
        {
            var runs = new List<Tuple<long, long>>();
            foreach (var attribute in EnumerateAttributes(record))
            {
                // Only a non-resident, unnamed $DATA attribute has a run list, and only the first
                // such attribute is decoded.
                if (BitConverter.ToUInt32(record, attribute) != DataAttribute || record[attribute + 0x08] == 0 || record[attribute + 0x09] != 0)
                {
                    continue;
                }

                // Offset 0x20 of the attribute gives the start of its run list, and a zero header
                // byte ends the list.
                var position = attribute + BitConverter.ToUInt16(record, attribute + 0x20);
                long lcn = 0;
                while (position < record.Length && record[position] != 0)
                {
                    var header = record[position];
                    // The low nibble gives the size of the length field and the high nibble the
                    // size of the offset field. For example, header 0x31 means a 1-byte length and
                    // a 3-byte offset.
                    var lengthSize = header & 0x0F;
                    var offsetSize = header >> 4;
                    position++;

                    var clusters = ReadInteger(record, position, lengthSize, false);
                    position += lengthSize;
                    var offset = ReadInteger(record, position, offsetSize, true);
                    position += offsetSize;

                    if (offsetSize == 0)
                    {
                        // A sparse run holds no clusters of the table.
                        continue;
                    }

                    // Each offset is relative to the start of the previous run, so the offsets are
                    // summed. For example, offsets 1000 and then -200 give runs at clusters 1000
                    // and 800.
                    lcn += offset;
                    runs.Add(Tuple.Create(lcn, clusters));
                }

                break;
            }

            return runs;
        }

        private static long ReadInteger(byte[] data, int position, int size, bool signed)
        {
            long value = 0;
            for (var i = size - 1; i >= 0; i--)
            {
                // The bytes are little-endian, so the value is built from the last byte down.
                value = (value << 8) | data[position + i];
            }

            // A set high bit in the top byte makes the value negative, so 2 to the power of 8
            // times size is subtracted. For example, the bytes 00 FF read as 0xFF00, which is
            // 65280, and become -256.
            if (signed && size > 0 && size < 8 && (data[position + size - 1] & 0x80) != 0)
            {
                value -= 1L << (size * 8);
            }

            return value;
        }

        private static DateTime FromFileTime(long fileTime)
        {
            try
            {
                // A FILETIME outside the range that DateTime allows becomes DateTime.MinValue, so
                // one bad time does not fail the whole scan.
                return DateTime.FromFileTimeUtc(fileTime);
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Keeps only what ScanFiles needs from a record: its name, parent link, size, time and
        /// whether it is a directory.
        /// </summary>
        private sealed class RecordInfo
        {
            public string Name { get; set; }

            public long ParentRecordNumber { get; set; }

            public bool IsDirectory { get; set; }

            public long Size { get; set; }

            public DateTime LastWriteTime { get; set; }
        }
    }
}
