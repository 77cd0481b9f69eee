/*
 * Result of a read-metadata operation on a dedupe volume. The base result carries the record IDs,
 * count, state and per-record result codes; this class adds the buffer of raw metadata for the
 * same records.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System;
    using Contracts.DedupeVolumeManager;

    internal class ReadMetadataResult : VolumeOperationResult, IReadMetadataResult
    {
        public ReadMetadataResult(Common.Containers.Contracts.Buffers.IBuffer<ulong> recordIds, Common.Containers.Contracts.Buffers.IBuffer<RecordRawMetadata> metadata, uint recordCount, object state, bool freeBuffersOnDispose) : base(recordIds, recordCount, state, freeBuffersOnDispose)
        {
            Metadata = metadata;
        }

        public Common.Containers.Contracts.Buffers.IBuffer<RecordRawMetadata> Metadata { get; internal set; }

        public override string Describe()
        {
            return String.Format(System.Globalization.CultureInfo.InvariantCulture,"Read Metadata; {0} records; record IDs {1}", RecordCount, FormatList(base.ResultCodes, RecordIds, RecordCount));
        }

        /// <summary>
        /// Disposes the metadata buffer only on Dispose(true) and only if the result owns its
        /// buffers. Clearing the property makes a second Dispose skip it, and the finally block
        /// lets the base free its own buffers even if this throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && FreeBuffersOnDispose && Metadata != null)
                {
                    Metadata.Dispose();
                    Metadata = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
