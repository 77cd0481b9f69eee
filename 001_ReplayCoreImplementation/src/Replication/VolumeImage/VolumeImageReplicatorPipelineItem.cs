/*
 * Holds one batch of volume image data for a replication pipeline: block offsets, record ids,
 * per-record metadata, keys and raw data, plus two block counts. Allocate takes the buffers from
 * the buffer service and sizes the metadata array to RecordsPerBuffer. If a later request throws,
 * Allocate disposes whatever it already took. GetSize reports the item's footprint in bytes.
 * Dispose releases each buffer and nulls its property, so a second call does nothing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public class VolumeImageReplicatorPipelineItem : IDisposable
    {
        /// <summary>
        /// The constructor is protected, so code outside derived types must go through Allocate.
        /// </summary>
        protected VolumeImageReplicatorPipelineItem() { }

        public uint InitialBlockCount { get; set; }
        public uint MissingBlockCount { get; set; }
        public IBuffer<UInt64> BlockOffsets { get; set; }
        public IBuffer<UInt64> RecordIds { get; set; }
        public IBuffer<RecordMetadata> RecordMetadata { get; set; }
        public IBuffer<Byte> Keys { get; set; }
        public IBuffer<Byte> RawData { get; set; }

        /// <summary>
        /// Both 64-bit buffers come from GetRecordIdsBuffer and both byte buffers from
        /// GetRecordDataBuffer; each request passes this type.
        /// </summary>
        public static VolumeImageReplicatorPipelineItem Allocate(IBufferService bufferService)
        {
            var rvalue = new VolumeImageReplicatorPipelineItem();
            try
            {
                rvalue.BlockOffsets = bufferService.GetRecordIdsBuffer(typeof (VolumeImageReplicatorPipelineItem));
                rvalue.RecordIds = bufferService.GetRecordIdsBuffer(typeof (VolumeImageReplicatorPipelineItem));
                rvalue.Keys = bufferService.GetRecordDataBuffer(typeof(VolumeImageReplicatorPipelineItem));
                rvalue.RawData = bufferService.GetRecordDataBuffer(typeof (VolumeImageReplicatorPipelineItem));
                rvalue.RecordMetadata = new AdHocBuffer<RecordMetadata>(new RecordMetadata[bufferService.RecordsPerBuffer]);
            }
            catch
            {
                // Dispose skips null properties, so a failure midway releases only the buffers
                // already obtained before the exception is rethrown.
                rvalue.Dispose();
                throw;
            }
            return rvalue;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Not a property")]
        public unsafe UInt32 GetSize()
        {
            UInt32 rvalue = 0;
            if (BlockOffsets != null)
                rvalue += BlockOffsets.Length * sizeof (UInt64);
            if (RecordIds != null)
                rvalue += RecordIds.Length * sizeof (UInt64);
            if (RecordMetadata != null)
                rvalue += RecordMetadata.Length * (uint)sizeof(RecordMetadata);
            if (Keys != null)
                rvalue += Keys.Length * sizeof (Byte);
            if (RawData != null)
                rvalue += RawData.Length * sizeof (Byte);
            rvalue += sizeof (UInt32);
            rvalue += sizeof (UInt32);
            return rvalue;
        }

        #region Private fields

        private bool _disposed;

        #endregion

        /// <summary>
        /// When called with false, nothing is released. _disposed makes repeated calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    if (BlockOffsets != null)
                    {
                        BlockOffsets.Dispose();
                        BlockOffsets = null;
                    }
                    if (RecordIds != null)
                    {
                        RecordIds.Dispose();
                        RecordIds = null;
                    }
                    if (RecordMetadata != null)
                    {
                        RecordMetadata.Dispose();
                        RecordMetadata = null;
                    }
                    if (Keys != null)
                    {
                        Keys.Dispose();
                        Keys = null;
                    }
                    if (RawData != null)
                    {
                        RawData.Dispose();
                        RawData = null;
                    }
                    _disposed = true;
                }
            }
        }
    }
}
