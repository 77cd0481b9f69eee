/*
 * Provides the shared stream encoding for the replicated record readers and writers: uint counts
 * go through WriteRecordCount and ReadRecordCount, arrays of structs through the generic Read and
 * Write, and raw bytes through the byte overloads. Struct arrays are staged in a byte buffer
 * leased from the buffer service and copied bitwise to or from the typed buffer, which caps them
 * at BytesPerRecordDataBuffer bytes; byte buffers are read and written in place. Read failures are
 * logged with elapsed time, progress and timeout, and write failures with elapsed time and
 * timeout, then rethrown unchanged. The stream is borrowed: disposing flushes it and drops the
 * reference without closing it.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Logging;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// ReplicatedRecordReaderWriterBase is an implementation of the <see cref="IDisposable"/> interface.
    /// </summary>
    public abstract class ReplicatedRecordReaderWriterBase : IDisposable
    {
        /// <summary>
        /// Source of the staging byte buffers and of the BytesPerRecordDataBuffer limit that the
        /// generic Read and Write enforce.
        /// </summary>
        readonly IBufferService _bufferService;
        /// <summary>
        /// Not readonly because Dispose sets it to null; after disposal every stream operation on
        /// this instance throws.
        /// </summary>
        Stream _stream;

        /// <exclude />
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch them all")]
        protected ReplicatedRecordReaderWriterBase(IBufferService bufferService, Stream stream)
        {
            _bufferService = bufferService;
            _stream = stream;

            // Timeouts are only adjusted on streams that support them, and only when a streaming
            // timeout is configured; otherwise the stream keeps its own values.
            if (_stream != null && _stream.CanTimeout && CoreReplicationClient.StreamingOperationTimeout != null)
            {
                TimeSpan readTimeout = CoreReplicationClient.StreamingOperationTimeout.Value;
                try
                {
                    // A timeout is only ever raised, never lowered: with a stream ReadTimeout of
                    // 30000 and a configured 5 minutes it becomes 300000, while a stream already
                    // at 600000 keeps that value.
                    int readTimeoutMilliseconds = (int) readTimeout.TotalMilliseconds;
                    if (_stream.ReadTimeout < readTimeoutMilliseconds)
                    {
                        _stream.ReadTimeout = readTimeoutMilliseconds;
                    }

                    // The write timeout is taken from the same configured value as the read
                    // timeout.
                    int writeTimeoutMilliseconds = (int) readTimeout.TotalMilliseconds;
                    if (_stream.WriteTimeout < writeTimeoutMilliseconds)
                    {
                        _stream.WriteTimeout = writeTimeoutMilliseconds;
                    }
                }
                catch (Exception ex)
                {
                    // A stream that rejects the new timeouts is still used as it is, so the
                    // failure is only logged and construction completes.
                    _logger.ErrorException(ex, "Can't override Read and Write timeouts to {0} for provided {1} instance.", readTimeout, _stream.GetType());
                }
            }
        }

        /// <summary>
        /// The finalizer passes false, and Dispose(bool) only acts when disposing is true, so
        /// finalization never touches the stream.
        /// </summary>
        ~ReplicatedRecordReaderWriterBase()
        {
            Dispose(false);
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void WriteRecordCount(uint recordCount)
        {
            // Writes the four bytes in the host byte order used by BitConverter, which
            // ReadRecordCount decodes the same way; it also carries the payload byte length.
            _stream.Write(BitConverter.GetBytes(recordCount), 0, sizeof(uint));
        }

        /// <summary>
        /// Also used for the data byte length. Short reads are continued until all four bytes
        /// arrive; if the stream ends first, it throws.
        /// </summary>
        protected uint ReadRecordCount()
        {
            byte[] bytes = new byte[sizeof(uint)];
            int streamReadAmount = 0;
            int chunkReadAmount;
            while (streamReadAmount < bytes.Length && (chunkReadAmount = _stream.Read(bytes, streamReadAmount, bytes.Length - streamReadAmount)) > 0)
            {
                streamReadAmount += chunkReadAmount;
            }

            if (streamReadAmount != bytes.Length)
            {
                throw new InvalidOperationException(ReplicationLocalization.StreamIsTooShort);
            }

            return BitConverter.ToUInt32(bytes, 0);
        }

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object,System.Object)", Justification = "temporary")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object[])", Justification = "temporary")]
        protected void Read<T>(IBuffer<T> buffer, uint recordCount) where T : struct
        {
            // Marshal.SizeOf gives the unmanaged size of T, so for ulong the byte total is 8 per
            // record: 1000 records need 8000 bytes.
            uint recordSize = (uint) Marshal.SizeOf(typeof (T));
            uint readAmount = recordSize*recordCount;

            // Both limits are checked before anything is consumed from the stream: the typed
            // buffer must hold recordCount items, and the byte total must fit the staging buffer.
            if (recordCount > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("recordCount", recordCount, ReplicationLocalization.TheNumberOfRecordsToBeReadWillNotFitInTheReadBuffer);
            }

            if (readAmount > _bufferService.BytesPerRecordDataBuffer)
            {
                throw new ArgumentOutOfRangeException("recordCount", recordCount, ReplicationLocalization.TheNumberOfRecordsToBeReadWillNotFitIntoStandardRecordDataBuffer);
            }

            // The leased staging buffer is returned when the using block ends, whether the read
            // succeeds or throws.
            using (IBuffer<byte> byteReadBuffer = _bufferService.GetRecordDataBuffer(GetType()))
            {
                Stopwatch timer = Stopwatch.StartNew();
                uint totalReadAmount = 0;

                try
                {
                    while (totalReadAmount < readAmount)
                    {
                        // Stream.Read may return fewer bytes than asked, so the loop keeps reading
                        // at the advancing offset until the whole amount has arrived.
                        int streamReadAmount = _stream.Read(byteReadBuffer.Block, (int) (byteReadBuffer.StartingOffset + totalReadAmount), (int) (readAmount - totalReadAmount));

                        // A zero-byte read means the stream ended before the expected amount, and
                        // this is reported as InvalidDataException.
                        if (streamReadAmount == 0)
                        {
                            throw new InvalidDataException(ReplicationLocalization.TheDataStreamEndedPrematurely);
                        }

                        totalReadAmount += (uint) streamReadAmount;
                    }
                }
                catch (Exception ex)
                {
                    // The message adds the timeout only when the stream has a finite one; the bare
                    // throw below rethrows the original exception with its stack.
                    string message = _stream.CanTimeout && _stream.ReadTimeout != Timeout.Infinite ?
                        String.Format(CultureInfo.InvariantCulture, "Read took {0} to read {1} out of total {2} (timeout is {3}) and failed.", timer.Elapsed, totalReadAmount, readAmount, TimeSpan.FromMilliseconds(_stream.ReadTimeout)) :
                        String.Format(CultureInfo.InvariantCulture, "Read took {0} to read {1} out of total {2} and failed.", timer.Elapsed, totalReadAmount, readAmount);
                    _logger.ErrorException(ex, message);
                    throw;
                }

                // The staged bytes are copied bitwise into the typed buffer only after the full
                // amount has arrived, so a failed read leaves the caller's buffer unchanged.
                byteReadBuffer.BitwiseCopyTo(readAmount, 0, buffer, 0);
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object,System.Object)", Justification = "temporary")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object[])", Justification = "temporary")]
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "In this case it clarifies the semantics of the parameters")]
        protected void Read(IBuffer<byte> buffer, uint byteCount)
        {
            // Unlike the generic overload, bytes go straight into the caller's buffer at its
            // StartingOffset, so there is no staging limit, only buffer.Length; a failed read may
            // leave the buffer partly filled.
            if (byteCount > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("byteCount", byteCount, ReplicationLocalization.TheNumberOfBytesToBeReadWillNotFitIntoTheBuffer);
            }

            Stopwatch timer = Stopwatch.StartNew();
            uint totalReadAmount = 0;

            try
            {
                // Same partial-read loop as the generic Read; a zero-byte result before byteCount
                // bytes have arrived throws InvalidDataException.
                while (totalReadAmount < byteCount)
                {
                    int streamReadAmount = _stream.Read(buffer.Block, (int) (buffer.StartingOffset + totalReadAmount), (int) (byteCount - totalReadAmount));

                    if (streamReadAmount == 0)
                    {
                        throw new InvalidDataException(ReplicationLocalization.TheDataStreamEndedPrematurely);
                    }

                    totalReadAmount += (uint) streamReadAmount;
                }
            }
            catch (Exception ex)
            {
                string message = _stream.CanTimeout && _stream.ReadTimeout != Timeout.Infinite
                    ? String.Format(CultureInfo.InvariantCulture, "Read took {0} to read {1} out of total {2} (timeout is {3}) and failed.", timer.Elapsed, totalReadAmount, byteCount, TimeSpan.FromMilliseconds(_stream.ReadTimeout))
                    : String.Format(CultureInfo.InvariantCulture, "Read took {0} to read {1} out of total {2} and failed.", timer.Elapsed, totalReadAmount, byteCount);
                _logger.ErrorException(ex, message);
                throw;
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object)", Justification = "temporary")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object)", Justification = "temporary")]
        protected void Write<T>(IBuffer<T> buffer, uint recordCount)
            where T : struct
        {
            uint recordSize = (uint) Marshal.SizeOf(typeof (T));
            uint writeAmount = recordSize;

            // The generic write rejects zero records, unlike the byte overload, so callers with an
            // empty batch must skip the call.
            if (recordCount == 0)
            {
                throw new ArgumentOutOfRangeException("recordCount", recordCount, ReplicationLocalization.TheNumberOrRecordsToBeWrittenEqualsZero);
            }

            if (recordCount > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("recordCount", recordCount, ReplicationLocalization.TheNumberOfRecordsToBeWrittenAreNotPresentInTheBuffer);
            }

            // writeAmount becomes the byte total only after the count is validated: for ulong, 500
            // records give 4000 bytes.
            writeAmount *= recordCount;
            if (writeAmount > _bufferService.BytesPerRecordDataBuffer)
            {
                throw new ArgumentOutOfRangeException("recordCount", recordCount, ReplicationLocalization.TheNumberOfRecordsToBeWrittenWillNotFitIntoStandardRecordDataBuffer);
            }

            using (IBuffer<byte> byteWriteBuffer = _bufferService.GetRecordDataBuffer(GetType()))
            {
                // The typed items are copied bitwise into the staging buffer before timing starts,
                // so the logged time covers only the stream write.
                buffer.BitwiseCopyTo(writeAmount, 0, byteWriteBuffer, 0);

                Stopwatch timer = Stopwatch.StartNew();

                try
                {
                    // Stream.Write writes the whole range or throws, so no loop is needed.
                    _stream.Write(byteWriteBuffer.Block, (int) byteWriteBuffer.StartingOffset, (int) writeAmount);
                }
                catch (Exception ex)
                {
                    string message = _stream.CanTimeout && _stream.WriteTimeout != Timeout.Infinite
                        ? String.Format(CultureInfo.InvariantCulture, "Write took {0} (timeout is {1}) and failed.", timer.Elapsed, TimeSpan.FromMilliseconds(_stream.WriteTimeout))
                        : String.Format(CultureInfo.InvariantCulture, "Write took {0} and failed.", timer.Elapsed);
                    _logger.ErrorException(ex, message);
                    throw;
                }
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object)", Justification = "temporary")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object)", Justification = "temporary")]
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "In this case it clarifies the semantics of the parameters")]
        protected void Write(IBuffer<byte> buffer, uint byteCount)
        {
            // Writes the caller's bytes in place; a count of zero is allowed and writes nothing,
            // which lets an empty payload follow its length field.
            if (byteCount > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("byteCount", byteCount, ReplicationLocalization.TheNumberOfBytesToBeWrittenAreNotTheBuffer);
            }

            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                _stream.Write(buffer.Block, (int) buffer.StartingOffset, (int) byteCount);
            }
            catch (Exception ex)
            {
                string message = _stream.CanTimeout && _stream.WriteTimeout != Timeout.Infinite
                    ? String.Format(CultureInfo.InvariantCulture, "Write took {0} (timeout is {1}) and failed.", timer.Elapsed, TimeSpan.FromMilliseconds(_stream.WriteTimeout))
                    : String.Format(CultureInfo.InvariantCulture, "Write took {0} and failed.", timer.Elapsed);
                _logger.ErrorException(ex, message);
                throw;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Flushes so that buffered output reaches the stream's destination, then drops the
            // reference; the stream is not closed, so its owner must still dispose it.
            if (disposing)
            {
                if (_stream != null)
                {
                    _stream.Flush();
                    _stream = null;
                }
            }
        }
    }
}
