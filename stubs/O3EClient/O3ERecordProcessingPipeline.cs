// Stand-in for the O3E storage server client library's record processing pipeline (compression, encryption and
// integrity hashes run by the native library): records pass through unchanged, one fixed-size slot per record.
using System;
using Replay.Common.O3E.Contracts;

namespace Replay.Common.O3E.Implementation
{
    public class O3ERecordProcessingPipeline : IO3ERecordProcessingPipeline
    {
        public const uint RecordSlotSize = 8192;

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
            O3EDataHelpers.CopyRecords(sourceData, processedData, recordsCount);
        }

        public void ProcessRecordsForRead(IntPtr processedData, IntPtr targetData, IntPtr recordsMetadata, uint recordsCount)
        {
            O3EDataHelpers.CopyRecords(processedData, targetData, recordsCount);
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
