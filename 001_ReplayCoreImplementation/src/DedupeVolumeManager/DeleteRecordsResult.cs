/*
 * Holds the result of a delete-records operation. It passes the record id buffer, the count, the
 * caller's state and the buffer-freeing flag to VolumeOperationResult. Describe lists the count
 * and the record ids with their result codes.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System.Globalization;
    using Common.Containers.Contracts.Buffers;
    using Contracts.DedupeVolumeManager;

    internal sealed class DeleteRecordsResult : VolumeOperationResult, IDeleteRecordsResult
    {
        public DeleteRecordsResult(IBuffer<ulong> recordIds, uint recordCount, object state, bool freeBuffersOnDispose)
            : base(recordIds, recordCount, state, freeBuffersOnDispose)
        {

        }

        public override string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture, "Delete Records; {0} records; record IDs {1}",
                RecordCount, FormatList(ResultCodes, RecordIds, RecordCount));
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && FreeBuffersOnDispose)
                {

                }
            }
            finally
            {
                // base.Dispose runs in finally, so the base class cleans up whatever happens
                // above.
                base.Dispose(disposing);
            }
        }
    }
}
