// Stand-in for the O3E storage server client library's record buffer helpers (native code that unpacks stored
// records into plain data and their metadata): records are stored unchanged here, so unpacking copies them.
using System;

namespace Replay.Common.O3E.Implementation
{
    public static class O3EDataHelpers
    {
        public static void DataBufferToRawDataAndMetadata(IntPtr dataBuffer, IntPtr recordsMetadata, IntPtr rawData, uint recordsCount)
        {
            CopyRecords(dataBuffer, rawData, recordsCount);
        }

        public static void DataBufferToRawDataAndMetadataDvmStyle(IntPtr dataBuffer, IntPtr recordsMetadata, IntPtr rawData, uint recordsCount)
        {
            CopyRecords(dataBuffer, rawData, recordsCount);
        }

        internal static unsafe void CopyRecords(IntPtr source, IntPtr target, uint recordsCount)
        {
            if (recordsCount == 0 || source == target)
            {
                return;
            }
            long length = (long)recordsCount * O3ERecordProcessingPipeline.RecordSlotSize;
            Buffer.MemoryCopy(source.ToPointer(), target.ToPointer(), length, length);
        }
    }
}
