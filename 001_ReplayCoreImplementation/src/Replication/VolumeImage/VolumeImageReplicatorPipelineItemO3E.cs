/*
 * Holds the per-batch buffers for replication into an O3E repository. Next to the base item's
 * buffers it adds a second raw data buffer and O3E record metadata for the initial data, plus a
 * map from ulong keys to pairs of uint offsets. Items are created only through Allocate, which
 * takes buffers from the buffer service. Disposal releases the two extra buffers before handing
 * over to the base class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.UniqueCollections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.UniqueCollections;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
  public class VolumeImageReplicatorPipelineItemO3E : VolumeImageReplicatorPipelineItem
  {
    private bool _disposed;

    private VolumeImageReplicatorPipelineItemO3E()
    {
      // just force to create item with static calls
    }

    public IBuffer<byte> InitialRawData { get; set; }

    public IBuffer<O3ERecordMetadata> InitialRecordMetadata { get; set; }

    [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Why so?")]
    public IDictionary<ulong, Tuple<uint, uint>> BlocksBufferOffsets { get; set; }
    
    /// <summary>
    /// If any buffer request throws, the partly built item is disposed and the exception rethrown,
    /// so a caller never receives a half-filled item.
    /// </summary>
    public static VolumeImageReplicatorPipelineItemO3E Allocate(IBufferService bufferService)
    {
      var item = new VolumeImageReplicatorPipelineItemO3E();

      try
      {
        item.BlockOffsets = bufferService.GetRecordIdsBuffer(typeof(VolumeImageReplicatorPipelineItem));
        item.RecordIds = bufferService.GetRecordIdsBuffer(typeof(VolumeImageReplicatorPipelineItem));
        item.Keys = bufferService.GetRecordDataBuffer(typeof(VolumeImageReplicatorPipelineItem));
        item.RawData = bufferService.GetRecordDataBuffer(typeof(VolumeImageReplicatorPipelineItem));
        // The metadata buffers wrap fresh arrays sized to RecordsPerBuffer, and the dictionary is
        // pre-sized to the same count: with RecordsPerBuffer of 1024, each array holds 1024
        // entries.
        item.RecordMetadata = new AdHocBuffer<RecordMetadata>(new RecordMetadata[(int)bufferService.RecordsPerBuffer]);
        item.InitialRawData = bufferService.GetRecordDataBuffer(typeof(VolumeImageReplicatorPipelineItem));
        item.InitialRecordMetadata = new AdHocBuffer<O3ERecordMetadata>(new O3ERecordMetadata[(int)bufferService.RecordsPerBuffer]);
        item.BlocksBufferOffsets = new Dictionary<ulong, Tuple<uint, uint>>((int)bufferService.RecordsPerBuffer);
      }
      catch
      {
        item.Dispose();

        throw;
      }

      return item;
    }

    protected override void Dispose(bool disposing)
    {
      // The extra buffers are released and nulled once, guarded by _disposed, while base.Dispose
      // is called on every invocation.
      if (disposing)
      {
        if (!_disposed)
        {
          if (InitialRawData != null)
          {
            InitialRawData.Dispose();
            InitialRawData = null;
          }
          if (InitialRecordMetadata != null)
          {
            InitialRecordMetadata.Dispose();
            InitialRecordMetadata = null;
          }
          _disposed = true;
        }
      }

      base.Dispose(disposing);
    }
  }
}
