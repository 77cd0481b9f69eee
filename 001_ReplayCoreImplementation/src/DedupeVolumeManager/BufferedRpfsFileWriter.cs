using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Logging;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
    /// <summary>
    ///     Provides buffered write functionality on top of RPFS files
    /// </summary>
    /// <remarks>
    ///     Buffered writer combines small writes into fewer, larger writes that are RPFS block aligned to make more efficient
    ///     use of the underlying storage device.
    ///     This class is thread-safe.
    /// </remarks>
    public sealed class BufferedRpfsFileWriter : IBufferedRpfsFileWriter
    {
        #region Construction

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="rpfsFile">RPFS file instance. Must not be null.</param>
        /// <param name="writeBuffer">Underlying buffer used for buffering writes. Can't be null.</param>
        public BufferedRpfsFileWriter(IRpfsFile rpfsFile, IBuffer writeBuffer)
        {
            _rpfsFile = rpfsFile;
            _writeBuffer = writeBuffer;
            _windowByteOffset = 0;
            _windowLength = 0;
            _maxWindowLength = 0;
            _fileLock = new ReaderWriterLockSlim();
            // Starting with lowest above highest makes the buffered span empty, so
            // CanStartNewWindow accepts any first write.
            _lowestByteOffset = ulong.MaxValue;
            _highestByteOffset = 0;

            _performanceLogger = _logger.CreatePerformanceLogger("dvm.volume{0:x}.rpfs.file{1:x}.bufferedWriter", _rpfsFile.Volume.Descriptor.VolumeId, _rpfsFile.Id);
            _explicitlyUnbufferedWritesCounter = _performanceLogger.CreateCounter("explicitly unbuffered writes");
            _implicitlyUnbufferedWritesCounter = _performanceLogger.CreateCounter("implicitly unbuffered writes");
            _bufferedWritesCounter = _performanceLogger.CreateCounter("buffered writes");
        }

        #endregion

        #region Public interface

        /// <summary>
        ///     Events that gets fired when a flush of the internal write buffer triggers a write to RPFS that succeeds.
        /// </summary>
        public event EventHandler<BufferedRpfsFileWriteCompletedEventArgs>? WriteCompleted;

        /// <summary>
        ///     An event that gets fired when a flush of the internal write buffer triggers a write that fails.
        /// </summary>
        public event EventHandler<BufferedRpfsFileWriteFailedEventArgs>? WriteFailed;

        /// <summary>
        ///     Internal write buffer.
        /// </summary>
        public IBuffer WriteBuffer => _writeBuffer;

        /// <summary>
        ///     WindowByteOffset part of <see cref="IBufferedRpfsFileWriter.WindowByteOffset"/>
        /// </summary>
        /// <value>
        ///     Can range from 0 to 0xffffffff_ffffffff
        /// </value>
        public ulong WindowByteOffset => _windowByteOffset;

        /// <summary>
        ///     Window length part of <see cref="IBufferedRpfsFileWriter.WindowByteOffset"/>
        /// </summary>
        public uint WindowLength => _windowLength;

        /// <summary>
        /// Indicates whether there are any uncommitted writes in the window
        /// </summary>
        public bool HasUncommittedWrites => _windowLength != 0;


        /// <summary>
        ///     Disposes the object and flushes the unwritten buffers to disk
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Dispose should not throw")]
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_fileLock",
            Justification = "This is internal field")]
        public void Dispose()
        {
            if (_disposed)
            {
                _logger.Warn("Trying to dispose an object which has been already disposed");
                return;
            }

            try
            {
                _logger.Trace("Writer is being disposed. Flushing all buffered data to file");
                WithLockDo(FlushInternal);
            }
            catch (Exception ex)
            {
                // Flush failures are logged and swallowed so that the buffer and file below are
                // still released and Dispose does not throw.
                _logger.ErrorException(ex, "Flush operation failed");
            }

            // Checked again because another caller may have finished disposing while the flush
            // above waited for the lock. That flush then failed with ObjectDisposedException,
            // which was only logged.
            if (_disposed)
            {
                _logger.Warn("Trying to dispose an object which has been already disposed");
                return;
            }

            _fileLock.EnterWriteLock();
            try
            {
                _performanceLogger.Dispose();
                if (_writeBuffer != null)
                {
                    _writeBuffer.Dispose();
                    _writeBuffer = null!;
                }

                if (HasUncommittedWrites)
                {
                    _logger.Warn("Buffered RPFS writer for RPFS file 0x{0:x} is being disposed with uncommitted writes; this may be a bug unless a write error occurred",
                         _rpfsFile?.Id ?? ulong.MaxValue);
                }

                if (_rpfsFile != null)
                {
                    _rpfsFile.Dispose();
                    _rpfsFile = null!;
                }
            }
            finally
            {
                // Set in finally so the writer counts as disposed even if releasing the buffer or
                // the file throws.
                _disposed = true;
                _fileLock.ExitWriteLock();
            }
        }

        /// <summary>
        ///     Zeros data within the RPFS file
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "It will be disposed.")]
        public void Zero(ulong byteOffset, ulong byteLength)
        {
            // Zero writes in chunks of at most ZeroBufferSize and reuses one zeroed buffer. Its
            // Dispose is a no-op, so the Dispose call in WriteUnbuffered leaves it intact.
            // Example: 20 MiB is written as 8, 8 and 4 MiB. A zero length writes nothing.
            var zeroBuffer = CreateZeroBuffer();

            try
            {
                while (byteLength != 0)
                {
                    var zeroBufferLength = (uint)zeroBuffer.Size;
                    if (zeroBufferLength > byteLength)
                        zeroBufferLength = (uint)byteLength;

                    WriteUnbuffered(zeroBuffer, byteOffset, zeroBufferLength);

                    byteOffset += zeroBufferLength;
                    byteLength -= zeroBufferLength;
                }
            }
            finally
            {
                zeroBuffer.DisposeForReal();
            }
        }

        /// <summary>
        ///     Writes a chunk of data to the RPFS file represented by this writer. This operation may internally buffer writes to
        ///     improve performance.
        /// </summary>
        /// <param name="dataBuffer">
        ///     RPFS-block-aligned buffer containing data to write; the number of bytes in this buffer must
        ///     be greater or equal than the value passed to byteLength
        /// </param>
        /// <param name="byteOffset">Byte offset in RPFS file where write should start</param>
        /// <param name="byteLength">Number of bytes to write; must be less or equal to writeBuffer.Size</param>
        public void Write(IBuffer dataBuffer, ulong byteOffset, uint byteLength)
        {
            ThrowIfDisposed();

            _logger.Trace("Buffered write operation on RPFS file 0x{0:x} at offset 0x{1:x}, length 0x{2:x}", _rpfsFile.Id, byteOffset, byteLength);

            if (_lastException != null)
                throw new InvalidOperationException(DedupeVolumeManagerLocalization.WriteOperationFailedAndWillBeDenied, _lastException);

            // Checked before taking the lock; a longer write could not fit in the window's buffer.
            if (byteLength > _writeBuffer.Size)
                throw new ArgumentOutOfRangeException(nameof(byteLength), byteLength, DedupeVolumeManagerLocalization.WritingDataShouldBeLessThanBufferSize);

            WithLockDo(() =>
            {
                if (!HasUncommittedWrites)
                {
                    // if there are no uncommitted writes then the window is empty and we just need to start a new one
                    WriteToNewWindow(dataBuffer, byteOffset, byteLength);
                    return;
                }

                // Within and covering are tested against _maxWindowLength, the window's reserved
                // range, not its filled length. A write exactly matching that range passes this
                // test first and is copied into the window instead of being treated as covering.
                if (IsWriteWithinWindow(byteOffset, byteLength))
                {
                    // if writing data within (specifying specific offset and length) the window then just copy the data and extend the window if necessary
                    WriteWithinWindow(dataBuffer, byteOffset, byteLength);
                    return;
                }

                if (IsWriteCoveringWindow(byteOffset, byteLength))
                {
                    _logger.Trace("Covering write at [0x{0:x}, 0x{1:x}] replacing current window contents",
                        byteOffset, byteLength);
                    // if writing covers the window then simply drop the window and write as-is without copying to the window
                    if (HasUncommittedWrites)
                    {
                        _windowByteOffset = 0;
                        _windowLength = 0;
                    }
                    WriteInternal(dataBuffer, byteOffset, byteLength);
                    // Write takes ownership of dataBuffer. Every path that returns normally
                    // disposes it, either after copying it into the window or after writing it
                    // directly, so the caller must not use it afterwards.
                    dataBuffer.Dispose();
                    _implicitlyUnbufferedWritesCounter.RecordValue(byteLength);
                    return;
                }

                // if writing fits outside the window boundaries just flush and start a new window
                if (IsWriteOutsideWindow(byteOffset, byteLength))
                {
                    WriteToNewWindow(dataBuffer, byteOffset, byteLength);
                    return;
                }

                // the write overlaps the current window; buffered write will be used for the part inside the window while a new window will be created
                // for the remaining part outside the window
                WritePartiallyInWindow(dataBuffer, byteOffset, byteLength);
            });
        }

        /// <summary>
        ///     Writes a chunk of data to the RPFS file represented by this writer. This operation does not buffer writes and
        ///     instead immediately writes data to the RPFS file.
        /// </summary>
        /// <param name="dataBuffer">
        ///     RPFS-block-aligned buffer containing data to write; the number of bytes in this buffer must
        ///     be greater or equal than the value passed to byteLength
        /// </param>
        /// <param name="byteOffset">Byte offset in RPFS file where write should start</param>
        /// <param name="byteLength">Number of bytes to write; must be less or equal to writeBuffer.Size</param>
        /// <remarks>
        ///     This is a specialized non-buffered write which makes use of the fact that caller has a buffer already prepared. Calling
        ///     <see cref="Write"/>(<see cref="IBuffer.Ptr"/>, offset, length) would incur an extra copy compared to
        ///     <see cref="WriteUnbuffered"/>(<paramref name="dataBuffer"/>, <paramref name="byteOffset"/>, <paramref name="byteLength"/>).
        /// </remarks>
        public void WriteUnbuffered(IBuffer dataBuffer, ulong byteOffset, uint byteLength)
        {
            ThrowIfDisposed();
            WithLockDo(() =>
            {
                // A window is flushed first only if its reserved range overlaps this write, so
                // buffered data cannot later overwrite the newer direct write. A disjoint window
                // stays buffered.
                if (HasUncommittedWrites && !IsWriteOutsideWindow(byteOffset, byteLength))
                {
                    _logger.Trace("Un-buffered write at offset 0x{0:x}, length 0x{1:x} triggering a flush",
                        byteOffset, byteLength);
                    FlushInternal();
                }

                // write directly without copying
                _rpfsFile.Write(dataBuffer, byteOffset, byteLength);
                _explicitlyUnbufferedWritesCounter.RecordValue(byteLength);
                dataBuffer.Dispose();
            });
        }

        /// <summary>
        ///     Ensures all buffered data is written to the RPFS file
        /// </summary>
        public void Flush()
        {
            ThrowIfDisposed();

            _logger.Trace("Flushing buffer");

            if (_lastException != null)
            {
                throw new InvalidOperationException(
                    DedupeVolumeManagerLocalization.WriteOperationFailedAndFlushOperationsWillBeDenied, _lastException);
            }

            WithLockDo(FlushInternal);
        }

        #endregion Public interface

        #region Construction & Destruction

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It will be disposed.")]
        private static HGlobalBufferNoDispose CreateZeroBuffer()
        {
            var buffer = new HGlobalBuffer(ZeroBufferSize);
            try
            {
                buffer.ZeroMemory();
            }
            catch
            {
                buffer.Dispose();
                throw;
            }

            return new HGlobalBufferNoDispose(buffer);
        }

        #endregion

        #region Internal functions / Logic

        private void WriteToNewWindow(IBuffer dataBuffer, ulong byteOffset, uint byteLength)
        {
            // check if we can start a new buffered window; it may be undesirable if for example the write is not aligned
            // and overlaps previous window(s)
            if (CanStartNewWindow(byteOffset, byteLength))
            {
                _logger.Trace("Starting a new window on RPFS file 0x{0:x} at byte offset 0x{1:x}, byte length 0x{2:x}",
                    _rpfsFile.Id, byteOffset, byteLength);
                if (HasUncommittedWrites)
                {
                    _logger.Trace(
                        "Writing outside current window; this means flushing the current window and starting another one");
                    FlushInternal();
                }

                StartNewWindow(dataBuffer, byteOffset, byteLength);
                _bufferedWritesCounter.RecordValue(byteLength);
            }
            else
            {
                _logger.Trace("Can't start a new window on RPFS file 0x{0:x} at byte offset 0x{1:x}, byte length 0x{2:x}, so writing directly to RPFS",
                    _rpfsFile.Id, byteOffset, byteLength);
                // can't start window, so just write the data directly
                WriteInternal(dataBuffer, byteOffset, byteLength);
                dataBuffer.Dispose();
                _implicitlyUnbufferedWritesCounter.RecordValue(byteLength);
            }
        }

        private bool IsWriteWithinWindow(ulong byteOffset, uint byteLength)
        {
            return _windowByteOffset <= byteOffset && byteOffset + byteLength <= _windowByteOffset + _maxWindowLength;
        }

        private bool IsWriteCoveringWindow(ulong byteOffset, uint byteLength)
        {
            return _windowByteOffset >= byteOffset && _windowByteOffset + _maxWindowLength <= byteOffset + byteLength;
        }

        private void WriteWithinWindow(IBuffer dataBuffer, ulong byteOffset, uint byteLength)
        {
            _logger.Trace("Writing within current window");
            // The cast cannot truncate, because the within-window test bounds this offset by
            // _maxWindowLength.
            dataBuffer.BitwiseCopyTo(byteLength, 0, _writeBuffer, (uint)(byteOffset - _windowByteOffset));
            ExtendExistingWindow(byteOffset, byteLength);
            _bufferedWritesCounter.RecordValue(byteLength);
            dataBuffer.Dispose();
        }

        private bool IsWriteOutsideWindow(ulong byteOffset, uint byteLength)
        {
            // the write is outside the buffer if :
            // the end of the buffer is before the start of the window
            // or the start of the buffer is after the end of the window
            // note: this method ignores the fact that there are no buffered writes in case the window hasnt been initialized
            ulong windowStart = _windowByteOffset;
            // The range is half-open, so a write beginning exactly at windowEnd, or ending exactly
            // at windowStart, counts as outside.
            ulong windowEnd = _windowByteOffset + _maxWindowLength;

            ulong bufferStart = byteOffset;
            ulong bufferEnd = byteOffset + byteLength;

            if (windowEnd <= bufferStart)
            {
                return true;
            }

            if (bufferEnd <= windowStart)
            {
                return true;
            }

            return false;
        }

        private void WritePartiallyInWindow(IBuffer dataBuffer, ulong byteOffset, uint byteLength)
        {
            SplitWrite(byteOffset, byteLength, out var outsideWindowByteOffset, out var outsideWindowByteLength, out var outsideWindowBufferOffset, out var insideWindowByteOffset, out var insideWindowByteLength, out var insideWindowBufferOffset);

            dataBuffer.BitwiseCopyTo(insideWindowByteLength, insideWindowBufferOffset, _writeBuffer, (uint)(insideWindowByteOffset - _windowByteOffset));
            ExtendExistingWindow(insideWindowByteOffset, insideWindowByteLength);
            _bufferedWritesCounter.RecordValue(insideWindowByteLength);

            // The outside part is shifted to the start of dataBuffer in place, so that
            // WriteToNewWindow can read it from offset 0. This must come after the copy into the
            // window above. When the write starts inside the window, the shift overwrites the
            // bytes that belong there.
            dataBuffer.BitwiseCopyTo(outsideWindowByteLength, outsideWindowBufferOffset, dataBuffer, 0);
            WriteToNewWindow(dataBuffer, outsideWindowByteOffset, outsideWindowByteLength);
        }

        private void SplitWrite(ulong byteOffset, uint byteLength, out ulong outsideWindowByteOffset, out uint outsideWindowByteLength, out uint outsideWindowBufferOffset, out ulong insideWindowByteOffset, out uint insideWindowByteLength, out uint insideWindowBufferOffset)
        {
            Trace.Assert(!IsWriteOutsideWindow(byteOffset, byteLength), "Write is completely outside the window");
            Trace.Assert(!IsWriteWithinWindow(byteOffset, byteLength), "Write is completely inside the window");
            Trace.Assert(!IsWriteCoveringWindow(byteOffset, byteLength), "Write is completely covering the window");

            // split into inside (window) and outside (new window) writes
            if (byteOffset > _windowByteOffset)
            {
                // returned offset/length are inside the window
                insideWindowByteOffset = byteOffset;
                insideWindowByteLength = (uint)(_windowByteOffset + _maxWindowLength - byteOffset);
                insideWindowBufferOffset = 0;
                // returned offset/lenth are outside the window
                outsideWindowByteOffset = _windowByteOffset + _maxWindowLength;
                outsideWindowByteLength = byteLength - insideWindowByteLength;
                // note: windowByteOffset+maxWindowLength should be greater or equal to the write we are attempting to do
                outsideWindowBufferOffset = (uint)(outsideWindowByteOffset - byteOffset);
            }
            else
            {
                // returned offset/lenth are outside the window
                outsideWindowByteOffset = byteOffset;
                outsideWindowByteLength = (uint)(_windowByteOffset - byteOffset);
                outsideWindowBufferOffset = 0;

                // returned offset/length are inside the window
                insideWindowByteOffset = _windowByteOffset;
                insideWindowByteLength = byteLength - outsideWindowByteLength;
                // note: the write cant hit the start of the window since we are falling back to this method in the last possible scenario
                insideWindowBufferOffset = outsideWindowByteLength;
            }

            if (_logger.IsTraceEnabled)
            {
                _logger.Trace("Translated offset/length [0x{0:x}, 0x{1:x}] into offset/length/buffer offset inside [0x{2:x}, 0x{3:x}, 0x{4:x}] and outside [0x{5:x}, 0x{6:x}, 0x{7:x}]",
                    byteOffset, byteLength,
                    insideWindowByteOffset, insideWindowByteLength, insideWindowBufferOffset,
                    outsideWindowByteOffset, outsideWindowByteLength, outsideWindowBufferOffset);
            }
        }

        /// <summary>
        /// _lowestByteOffset and _highestByteOffset span every byte buffered since construction and
        /// are not reset on flush. A new window is refused when the write starts in [lowest,
        /// highest) or ends in (lowest, highest). For example, with the span 0x10000..0x30000, a
        /// write at 0x20000 is refused, and so is one from 0x8000 to 0x18000. A write at 0x30000,
        /// or one spanning the whole range, is allowed.
        /// </summary>
        private bool CanStartNewWindow(ulong byteOffset, uint byteLength)
        {
            // we can't start a new window if the offset/length of the new window overlaps any of the previous windows
            if (byteOffset >= _lowestByteOffset && byteOffset < _highestByteOffset)
            {
                return false;
            }

            if (byteOffset + byteLength > _lowestByteOffset && byteOffset + byteLength < _highestByteOffset)
            {
                return false;
            }

            return true;
        }

        private void StartNewWindow(IBuffer buffer, ulong byteOffset, uint byteLength)
        {
            Trace.Assert(!HasUncommittedWrites);

            buffer.BitwiseCopyTo(byteLength, 0, _writeBuffer, 0);
            _windowByteOffset = byteOffset;
            _windowLength = byteLength;
            // Each new window starts with the full buffer capacity, which the clamp below may
            // shrink.
            _maxWindowLength = (uint)_writeBuffer.Size;

            _logger.Trace("Starting new window at [0x{0:x}, 0x{1:x}] with buffer length 0x{2:x}",
                byteOffset, byteLength, _maxWindowLength);
            // The clamp must run before lowest and highest are updated below. After the update,
            // _lowestByteOffset is at most byteOffset and the test could never hold. Example: a
            // window at 0 with a 0x100000-byte buffer and lowest 0x40000 gets _maxWindowLength
            // 0x40000, so it cannot grow into earlier buffered bytes.
            if (_windowByteOffset < _lowestByteOffset && _windowByteOffset + _maxWindowLength > _lowestByteOffset)
            {
                _maxWindowLength = (uint)(_lowestByteOffset - _windowByteOffset);
                _logger.Trace("Clamping new window to [0x{0:x}, 0x{1:x}] to avoid overlap with previous windows",
                    byteOffset, byteLength, _maxWindowLength);
            }

            _lowestByteOffset = Math.Min(_lowestByteOffset, byteOffset);
            _highestByteOffset = Math.Max(_highestByteOffset, byteOffset + byteLength);

            buffer.Dispose();
        }

        private void ExtendExistingWindow(ulong byteOffset, uint byteLength)
        {
            Trace.Assert(HasUncommittedWrites);
            Trace.Assert(IsWriteWithinWindow(byteOffset, byteLength));

            // check whether there is padding following the last write, meaning the write was inside but
            // not immediately adjacent
            if (byteOffset > _windowByteOffset + _windowLength)
            {
                _writeBuffer.ZeroMemory(_windowLength,
                    (uint)(byteOffset - (_windowByteOffset + _windowLength)));
            }

            // A write that ends before the current data end only overwrites bytes and leaves the
            // length unchanged.
            _windowLength =
                (uint)
                (Math.Max(byteOffset + byteLength, _windowByteOffset + _windowLength) -
                 _windowByteOffset);
            _lowestByteOffset = Math.Min(_lowestByteOffset, byteOffset);
            _highestByteOffset = Math.Max(_highestByteOffset, byteOffset + byteLength);
        }

        private void FlushInternal()
        {
            if (HasUncommittedWrites)
            {
                _logger.Trace("Flushing current buffer at byte offset 0x{0:x}, byte length 0x{1:x}", _windowByteOffset,
                    _windowLength);

                // extend write to end on RPFS block boundary for efficiency reasons, as long as:
                // 1. the extension doesn't overlap other windows
                // 2. file size check so the extension can only happen at the end of the file being written (we don't want to clobber following data)
                if ((_windowByteOffset + _windowLength) % RpfsBlockSize != 0)
                {
                    // alignedWindowEnd is a length from the window start, not a file offset.
                    // Example: a window at 0x10000 with length 0x5000 ends at 0x15000. 0x15000 %
                    // 0x8000 is 0x5000, so alignedWindowEnd is 0x8000, extensionLength is 0x3000,
                    // and the write ends on the block boundary 0x18000.
                    var alignedWindowEnd =
                        (_windowLength +
                         (
                             RpfsBlockSize -
                             ((_windowByteOffset + _windowLength) % RpfsBlockSize))
                    );

                    var windowEnd = _windowByteOffset + _windowLength;
                    var extensionLength = (uint)(alignedWindowEnd - _windowLength);
                    // The zero-filled extension is used only if it fits the window's capacity,
                    // overlaps no earlier buffered range, and the file holds no data past the
                    // window end.
                    if (_maxWindowLength >= alignedWindowEnd && CanStartNewWindow(windowEnd, extensionLength) &&
                        _rpfsFile.GetSize() <= windowEnd)
                    {
                        _logger.Trace("Extending window [0x{0:x}, 0x{1:x}] to end on RPFS block boundary: [0x{0:x}, 0x{2:x}]",
                            _windowByteOffset, _windowLength, _windowLength + extensionLength);
                        _writeBuffer.ZeroMemory((uint)(windowEnd - _windowByteOffset), extensionLength);
                        // Extending here, before the write below, updates _windowLength and the
                        // buffered span, so the extension is part of what gets written.
                        ExtendExistingWindow(windowEnd, extensionLength);
                    }
                }

                // clear buffered write data once the write to the RPFS file has been attempted, whether it succeeded or not
                try
                {
                    WriteInternal(_writeBuffer, _windowByteOffset, _windowLength);
                }
                finally
                {
                    _windowByteOffset = 0;
                    _windowLength = 0;
                }
            }
        }

        private void WriteInternal(IBuffer buffer, ulong offset, uint length)
        {
            try
            {
                _rpfsFile.Write(buffer, offset, length);

                // Both events are raised while the writer's write lock is held.
                // ReaderWriterLockSlim does not allow recursion by default, so a handler that
                // calls back into this writer on the same thread gets a LockRecursionException.
                WriteCompleted?.Invoke(this, new BufferedRpfsFileWriteCompletedEventArgs(_rpfsFile, buffer, offset, length));
            }
            catch (Exception ex)
            {
                // _lastException is set here and cleared nowhere in this class, so one failed
                // write makes every later Write and Flush throw.
                _lastException = ex;

                _logger.ErrorException(ex,
                    "Write of 0x{0:x} bytes at offset 0x{1:x} to RPFS file ID 0x{2:x} failed", length, offset,
                    _rpfsFile.Id);

                WriteFailed?.Invoke(this, new BufferedRpfsFileWriteFailedEventArgs(_rpfsFile, buffer, offset, length, ex));
                throw;
            }
        }

        private void WithLockDo(Action a)
        {
            _fileLock.EnterWriteLock();
            try
            {
                // Checked again under the lock because disposal can complete between a caller's
                // first check and acquiring the lock.
                ThrowIfDisposed();
                a();
            }
            finally
            {
                _fileLock.ExitWriteLock();
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name,
                    DedupeVolumeManagerLocalization.ObjectIsDisposedNoMethodShouldBeCalled);
            }
        }

        #endregion

        #region Private Data

        static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly ReaderWriterLockSlim _fileLock;
        private readonly IPerformanceLogger _performanceLogger;
        private readonly IPerformanceCounter _explicitlyUnbufferedWritesCounter;
        private readonly IPerformanceCounter _implicitlyUnbufferedWritesCounter;
        private readonly IPerformanceCounter _bufferedWritesCounter;

        /// <summary>
        /// RPFS file instance this writer is writing to
        /// </summary>
        private IRpfsFile? _rpfsFile;

        /// <summary>
        /// Buffer used for data to be written
        /// </summary>
        private IBuffer? _writeBuffer;
        private Exception? _lastException;

        /// <summary>
        ///     Buffered window start offset in RpfsFile file. Can range from 0 to 0xffffffff_ffffffff
        /// </summary>
        private ulong _windowByteOffset;

        /// <summary>
        ///     Buffered window length. Can range from 0 to 4G-1.
        /// </summary>
        private uint _windowLength;

        /// <summary>
        ///     Maximum length of the window (i.e. window length if the window was composed of <see cref="_writeBuffer" /> exactly;
        ///     for this window this should be <see cref="_writeBuffer"/>.Size or less if window
        ///     can't grow beyond that because it would overlap another window (see: <see cref="_lowestByteOffset" /> and
        ///     <see cref="_highestByteOffset" />). The <see cref="_windowLength" /> value is always less or equal to
        ///     <see cref="_maxWindowLength" />.
        /// </summary>
        private uint _maxWindowLength;

        private ulong _lowestByteOffset;
        private ulong _highestByteOffset;

        private bool _disposed;

        /// <summary>
        /// Size of each chunk written by Zero.
        /// </summary>
        private const int ZeroBufferSize = 8*1024*1024;

        /// <summary>
        /// Flushes are extended to end on a multiple of this size when the conditions in
        /// FlushInternal allow it.
        /// </summary>
        private const ulong RpfsBlockSize = 32768;

        #endregion

        /// <summary>
        /// Wraps the zero buffer so that the writer's Dispose calls keep the memory alive for the
        /// next chunk; only DisposeForReal frees it.
        /// </summary>
        private sealed class HGlobalBufferNoDispose : CriticalFinalizerObject, IBuffer
        {
            private readonly HGlobalBuffer _buffer;

            public HGlobalBufferNoDispose(HGlobalBuffer buffer)
            {
                _buffer = buffer;
            }

            /// <summary>
            ///     Pointer to the buffer in memory
            /// </summary>
            public IntPtr Ptr
            {
                get { return _buffer.Ptr; }
            }

            /// <summary>
            ///     Size of the buffer in bytes
            /// </summary>
            public uint Size
            {
                get { return _buffer.Size; }
            }

            public void Dispose()
            {
                //don't dispose at this stage
            }

            public void DisposeForReal()
            {
                _buffer.Dispose();
            }
        }
    }
}
