using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using Common.Containers.Contracts.Buffers;
    using Common.Containers.Implementation.Buffers;
    using Contracts.DedupeVolumeManager;

    /// <summary>
    /// The outcome of one asynchronous record operation. The native engine writes into
    /// ResultCodes the result flags of the operation, then the code of each record. With
    /// freeBuffersOnDispose the result owns the buffers handed to it.
    /// </summary>
    internal abstract class VolumeOperationResult : IVolumeOperationResult
    {
        private bool _disposed;

        protected VolumeOperationResult(IBuffer<ulong> recordIds, uint recordCount, object state, bool freeBuffersOnDispose)
        {
            RecordIds = recordIds;
            RecordCount = recordCount;
            State = state;
            FreeBuffersOnDispose = freeBuffersOnDispose;
            ResultCodes = new AdHocBuffer<ulong>(new ulong[recordCount + 1]);
        }

        ~VolumeOperationResult()
        {
            Dispose(false);
        }

        public IBuffer<ulong> RecordIds { get; internal set; }

        public uint RecordCount { get; private set; }

        public object State { get; private set; }

        /// <summary>
        /// The values the native engine writes: the result flags, then each record's code.
        /// </summary>
        public IBuffer<ulong> ResultCodes { get; private set; }

        /// <summary>
        /// The result flags of the operation.
        /// </summary>
        public ResultCodes Result
        {
            get { return (ResultCodes)ResultCodes.Block[ResultCodes.StartingOffset]; }
        }

        protected bool FreeBuffersOnDispose { get; private set; }

        public abstract string Describe();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The record ids as hexadecimal numbers, each record that failed marked.
        /// </summary>
        protected static string FormatList(IBuffer<ulong> resultCodes, IBuffer<ulong> recordIds, uint recordCount)
        {
            if (recordIds == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            var count = Math.Min(recordCount, (uint)Math.Max(0, recordIds.Length - (int)recordIds.StartingOffset));
            for (var index = 0u; index < count; index++)
            {
                if (index > 0)
                {
                    builder.Append(", ");
                }

                builder.AppendFormat(CultureInfo.InvariantCulture, "0x{0:x}", recordIds.Block[recordIds.StartingOffset + index]);
                if (resultCodes != null && resultCodes.Block[resultCodes.StartingOffset + 1 + index] != (ulong)Contracts.DedupeVolumeManager.ResultCodes.OK)
                {
                    builder.Append(" (failed)");
                }
            }

            return builder.ToString();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (disposing)
            {
                ResultCodes.Dispose();
                if (FreeBuffersOnDispose && RecordIds != null)
                {
                    RecordIds.Dispose();
                }
            }
        }
    }
}
