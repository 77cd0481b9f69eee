// Stand-in for the (Phantom) O3E storage server client library's record buffer helpers (native code that packs plain
// record data and its metadata into stored records and back): records are stored unchanged here, so both copy them.
using System;

namespace Replay.Common.O3E.Phantom.Implementation
{
    public static class O3EDataHelpers
    {
        public static void DataBufferToRawDataAndMetadata(IntPtr dataBuffer, IntPtr recordsMetadata, IntPtr rawData, uint recordsCount)
        {
            Replay.Common.O3E.Implementation.O3EDataHelpers.CopyRecords(dataBuffer, rawData, recordsCount);
        }

        public static void DataBufferToRawDataAndMetadataDvmStyle(IntPtr dataBuffer, IntPtr recordsMetadata, IntPtr rawData, uint recordsCount)
        {
            Replay.Common.O3E.Implementation.O3EDataHelpers.CopyRecords(dataBuffer, rawData, recordsCount);
        }

        public static void DataBufferFromRawDataAndMetadata(IntPtr rawData, IntPtr recordsMetadata, IntPtr dataBuffer, uint recordsCount)
        {
            Replay.Common.O3E.Implementation.O3EDataHelpers.CopyRecords(rawData, dataBuffer, recordsCount);
        }
    }
}
