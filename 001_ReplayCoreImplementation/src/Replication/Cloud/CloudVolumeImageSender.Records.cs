namespace Replay.Core.Implementation.Replication.Cloud {
  using System;
  using System.Collections.Generic;
  using System.Threading.Tasks;

  using global::Cloud.DRaaS.Common.Contracts.Nas;
  using global::Cloud.DRaaS.Common.Contracts.Nas.Internals;

  using Replay.Common.Implementation.HashAlgorithms;
  using Replay.Core.Contracts.DedupeVolumeManager;
  using Replay.Core.Contracts.RecoveryPoints;

  /// <summary>
  ///   The reading half of the sender: the dedupe keys and the raw records of the groups of four source records that
  ///   make one target record. A record id of 0 is a block that no image of the chain holds (all zeros): it takes the
  ///   zero record's key, metadata and data instead of a read.
  /// </summary>
  public partial class CloudVolumeImageSender {
    private const uint RecordsPerGroup = TargetRecordSize / SourceRecordSize;

    private static readonly uint KeySize = HashAlgorithms.MD5HashLength + HashAlgorithms.SHA256HashLength;

    // Room for one source record of raw data (compressed data never grows past the record plus its header).
    private const uint MaxRawRecordSize = SourceRecordSize + 64;

    /// <summary>
    ///   Reads the keys of every source record of the groups and gives each group its target key.
    /// </summary>
    private static void ReadDedupeKeys(IVolumeImageReadOnlyRawMount mount, IndexEntriesGroup[] indexEntriesGroups) {
      var dedupeKeys = new byte[indexEntriesGroups.Length * RecordsPerGroup * KeySize];
      var tasks = new List<Task>();
      var onePortion = new ulong[RecordsPerBuffer];
      uint recordsInPortion = 0;
      uint positionInDedupeKeys = 0;

      foreach (var group in indexEntriesGroups) {
        for (var i = 0; i < RecordsPerGroup; i++) {
          var recordId = group.RecordIds[i];
          if (recordId == 0) {
            // The keys read so far go first, so that the zero key lands in its place.
            if (recordsInPortion != 0) {
              EmitReadDedupeKeys(mount, KeySize, dedupeKeys, tasks, ref recordsInPortion, ref positionInDedupeKeys, ref onePortion);
            }
            CopyZeroRecordKey(dedupeKeys, positionInDedupeKeys);
            positionInDedupeKeys += KeySize;
            continue;
          }

          onePortion[recordsInPortion++] = recordId;
          if (recordsInPortion == RecordsPerBuffer) {
            EmitReadDedupeKeys(mount, KeySize, dedupeKeys, tasks, ref recordsInPortion, ref positionInDedupeKeys, ref onePortion);
          }
        }
      }

      if (recordsInPortion != 0) {
        EmitReadDedupeKeys(mount, KeySize, dedupeKeys, tasks, ref recordsInPortion, ref positionInDedupeKeys, ref onePortion);
      }
      Task.WaitAll(tasks.ToArray());

      for (var i = 0; i < indexEntriesGroups.Length; i++) {
        indexEntriesGroups[i].CalculateDedupeKeys(dedupeKeys, (uint)i * RecordsPerGroup * KeySize);
      }
    }

    /// <summary>
    ///   Reads the raw (stored) data of every source record of the groups, one after another, and gives each group
    ///   the metadata of its target record.
    /// </summary>
    private static void ReadRawRecords(IVolumeImageReadOnlyRawMount mount, IndexEntriesGroup[] indexEntriesGroups, out byte[] rawData) {
      var recordsCount = (uint)indexEntriesGroups.Length * RecordsPerGroup;
      var buffer = new byte[recordsCount * MaxRawRecordSize];
      var metadataBuffer = new RecordMetadata[recordsCount];
      var onePortion = new ulong[RecordsPerBuffer];
      uint recordsInPortion = 0;
      uint positionInMetadataBuffer = 0;
      uint positionInRawDataBuffer = 0;

      NasRecordMetadata zeroRecordMetadata;
      byte[] zeroRecordData;
      GetZeroRecordDataAndMetadata(SourceRecordSize, out zeroRecordMetadata, true, out zeroRecordData);

      foreach (var group in indexEntriesGroups) {
        for (var i = 0; i < RecordsPerGroup; i++) {
          var recordId = group.RecordIds[i];
          if (recordId == 0) {
            if (recordsInPortion != 0) {
              ReadRawData(mount, buffer, metadataBuffer, onePortion, ref positionInMetadataBuffer, ref positionInRawDataBuffer, ref recordsInPortion);
            }
            Buffer.BlockCopy(zeroRecordData, 0, buffer, (int)positionInRawDataBuffer, zeroRecordData.Length);
            positionInRawDataBuffer += (uint)zeroRecordData.Length;
            metadataBuffer[positionInMetadataBuffer++] = new RecordMetadata { Size = zeroRecordMetadata.OriginalSizeAndMode };
            continue;
          }

          onePortion[recordsInPortion++] = recordId;
          if (recordsInPortion == RecordsPerBuffer) {
            ReadRawData(mount, buffer, metadataBuffer, onePortion, ref positionInMetadataBuffer, ref positionInRawDataBuffer, ref recordsInPortion);
          }
        }
      }

      if (recordsInPortion != 0) {
        ReadRawData(mount, buffer, metadataBuffer, onePortion, ref positionInMetadataBuffer, ref positionInRawDataBuffer, ref recordsInPortion);
      }

      rawData = new byte[positionInRawDataBuffer];
      Buffer.BlockCopy(buffer, 0, rawData, 0, (int)positionInRawDataBuffer);

      for (var i = 0; i < indexEntriesGroups.Length; i++) {
        indexEntriesGroups[i].CalculateRecordMetadata(metadataBuffer, (uint)i * RecordsPerGroup);
      }
    }

    private static unsafe void CopyZeroRecordKey(byte[] dedupeKeys, uint position) {
      NasRecordMetadata zeroRecordMetadata;
      byte[] unused;
      GetZeroRecordDataAndMetadata(SourceRecordSize, out zeroRecordMetadata, false, out unused);
      // A source key is the MD5 followed by the SHA-256 of the record.
      for (var i = 0; i < HashAlgorithms.MD5HashLength; i++) {
        dedupeKeys[position + i] = zeroRecordMetadata.DedupeKey.MD5Key[i];
      }
      for (var i = 0; i < HashAlgorithms.SHA256HashLength; i++) {
        dedupeKeys[position + HashAlgorithms.MD5HashLength + i] = zeroRecordMetadata.DedupeKey.SHA256Key[i];
      }
    }

    private partial class IndexEntriesGroup {
      private static NasUglyRecordMetadata CalculateRecordMetadataInternal(RecordMetadata[] recordMetadata, uint offsetInBuffer) {
        var result = new NasUglyRecordMetadata {
          SourceSizesAndModes = new uint[RecordsPerGroup],
          SourceDedupeHashes = new ulong[RecordsPerGroup],
          SourceIntegrityChecksums = new uint[RecordsPerGroup]
        };
        for (var i = 0; i < RecordsPerGroup; i++) {
          var metadata = recordMetadata[offsetInBuffer + i];
          result.SourceSizesAndModes[i] = metadata.TrueSizeAndMode;
          result.SourceDedupeHashes[i] = metadata.DedupeHash;
          result.SourceIntegrityChecksums[i] = metadata.IntegrityChecksum;
        }
        return result;
      }
    }
  }
}
