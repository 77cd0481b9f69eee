// Stand-in for the (Phantom) O3E storage server client library's record processing pipeline (compression,
// encryption and integrity hashes run by the native library): records pass through unchanged.
using System;
using Replay.Common.O3E.Phantom.Contracts;

namespace Replay.Common.O3E.Phantom.Implementation
{
    /// <summary>
    /// Both processing calls copy recordsCount fixed-size slots and ignore the metadata; the
    /// integrity check only rejects a null data pointer when records are expected.
    /// </summary>
    public class O3ERecordProcessingPipeline : IO3ERecordProcessingPipeline
    {
        private readonly O3ERecordProcessingPipelineParameters _parameters;

        public O3ERecordProcessingPipeline(O3ERecordProcessingPipelineParameters parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }
            _parameters = parameters;
        }

        public void ProcessRecordsForWrite(IntPtr sourceData, IntPtr processedData, IntPtr recordsMetadata, uint recordsCount)
        {
            Replay.Common.O3E.Implementation.O3EDataHelpers.CopyRecords(sourceData, processedData, recordsCount);
        }

        public void ProcessRecordsForRead(IntPtr processedData, IntPtr targetData, IntPtr recordsMetadata, uint recordsCount)
        {
            Replay.Common.O3E.Implementation.O3EDataHelpers.CopyRecords(processedData, targetData, recordsCount);
        }

        public void CheckRecordIntegrity(IntPtr data, IntPtr recordsMetadata, uint recordsCount, uint maxErrors)
        {
            if (data == IntPtr.Zero && recordsCount > 0)
            {
                throw new ArgumentNullException(nameof(data));
            }
        }

        public void Dispose()
        {
        }
    }
}
