/*
 * Wraps a BitmapWriter so that marked blocks persist in a file. Construction merges any bitmap
 * found in the cache file into the given one. Each write adds to byte counters, and once the
 * threshold is passed it calls the callback with the running total and saves the bitmap; Dispose
 * saves once more. One lock covers counting, the callback and saving, and WriteIopToBitmap can
 * call Flush from inside the lock because a C# lock re-enters on the same thread.
 */
using System;
using System.IO;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// A bitmap writer whose bitmap is kept in a file too: a bitmap cached in the file before is merged
    /// into the bitmap when the writer is created, and the bitmap is saved to the file each time
    /// flushAfterBytes more bytes were written (after beforeDataFlush was called with the bytes written
    /// so far) and when the writer is disposed.
    /// </summary>
    public class BitmapWriterWithOnDiskCaching : IBitmapWriter
    {
        private readonly object _lock = new object();
        private readonly BitmapWriter _writer;
        private readonly string _cacheFilePath;
        private readonly long _flushAfterBytes;
        private readonly Action<long> _beforeDataFlush;
        private long _bytesWritten;
        private long _bytesSinceFlush;
        private bool _disposed;

        public BitmapWriterWithOnDiskCaching(IBitmap bitmap, uint blockSize, string cacheFilePath, long flushAfterBytes = 0, Action<long> beforeDataFlush = null)
        {
            if (string.IsNullOrEmpty(cacheFilePath))
            {
                throw new ArgumentNullException(nameof(cacheFilePath));
            }
            _writer = new BitmapWriter(bitmap, blockSize);
            _cacheFilePath = cacheFilePath;
            // A value of 0 or less turns off saving by volume, leaving only explicit Flush and
            // Dispose to save.
            _flushAfterBytes = flushAfterBytes;
            _beforeDataFlush = beforeDataFlush;
            LoadCache();
        }

        public IBitmap Bitmap
        {
            get { return _writer.Bitmap; }
        }

        public void WriteIopToBitmap(ulong offset, ulong length)
        {
            lock (_lock)
            {
                _writer.WriteIopToBitmap(offset, length);
                // Counted only after the inner write returns, so a write refused after Dispose
                // leaves the totals unchanged.
                _bytesWritten += (long)length;
                _bytesSinceFlush += (long)length;
                if (_flushAfterBytes > 0 && _bytesSinceFlush >= _flushAfterBytes)
                {
                    Flush();
                }
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                if (_beforeDataFlush != null)
                {
                    // Gets the total bytes written since construction, not since the last flush,
                    // and runs before the save.
                    _beforeDataFlush(_bytesWritten);
                }
                SaveCache();
                _bytesSinceFlush = 0;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                SaveCache();
                _writer.Dispose();
            }
        }

        private void LoadCache()
        {
            if (!File.Exists(_cacheFilePath))
            {
                return;
            }
            // Load takes the count and block size from the file, and Merge then grows the target
            // to the cached count if that is larger.
            var cached = new Bitmap(0UL);
            using (var stream = File.OpenRead(_cacheFilePath))
            {
                cached.Load(stream);
            }
            _writer.Bitmap.Merge(cached);
        }

        private void SaveCache()
        {
            string directory = Path.GetDirectoryName(_cacheFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // The bitmap goes to a .tmp file first and replaces the cache only once fully written,
            // so a save that fails while writing leaves the previous cache file untouched.
            string temporaryPath = _cacheFilePath + ".tmp";
            using (var stream = File.Create(temporaryPath))
            {
                _writer.Bitmap.Save(stream);
            }
            if (File.Exists(_cacheFilePath))
            {
                File.Delete(_cacheFilePath);
            }
            File.Move(temporaryPath, _cacheFilePath);
        }
    }
}
