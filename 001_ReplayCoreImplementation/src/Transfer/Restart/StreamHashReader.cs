/*
 * Fetches one 16-byte fingerprint for each block marked in a bitmap and returns them with the
 * numbers of those blocks. Read saves the bitmap into a memory stream and hands it to the supplied
 * function. It then reads the resulting stream through ReadBlocks, which expects a record count
 * followed by the fingerprints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Implementation.Utilities;

namespace Replay.Core.Implementation.Transfer.Restart
{
    public sealed class StreamHashReader : IHashReader, IDisposable
    {
        public const uint MD5Size = 16;
        public const uint MaxRecordsPerOperation = 1024;
        private readonly Func<Stream, Stream> _getHashStream;

        public StreamHashReader(Func<Stream, Stream> getHashStream)
        {
            _getHashStream = getHashStream;
        }

        public Tuple<ulong[], byte[]> Read(IBitmap blocksToRead, CancellationToken cancellationToken)
        {
            using (var memoryStream = new MemoryStream())
            {
                blocksToRead.Save(memoryStream);
                // Rewinds the stream so that the supplied function sees the saved bitmap from its
                // start.
                memoryStream.Position = 0;

                cancellationToken.ThrowIfCancellationRequested();

                // The fingerprints follow in block order from the first set block, one for each set
                // block, so each returned block number pairs with the fingerprint at its position.
                var index = blocksToRead.GetFirstSetBit();
                byte[] data = ReadBlocks(_getHashStream.Invoke(memoryStream));

                var indexes = new List<ulong>();
                // The walk stops once it has one block number per 16-byte record. For example,
                // with bits 3, 5 and 9 set and 48 bytes read, it yields [3, 5, 9].
                for (var block = index.Value; indexes.Count < data.Length / MD5Size; block++)
                {
                    if (blocksToRead.GetAt(block))
                    {
                        indexes.Add(block);
                    }
                }

                return new Tuple<ulong[], byte[]>(indexes.ToArray(), data);
            }
        }

        public void Dispose()
        {
        }

        private static byte[] ReadBlocks(Stream stream)
        {
            // Closes the stream returned by the supplied function once reading ends.
            using (stream)
            {
                var recordCount = stream.ReadRecordCount();
                // Four records, for example, give 64 bytes.
                var bytesToRead = (int)recordCount * (int)MD5Size;
                var data = new byte[bytesToRead];
                // A stream from the network may hand the fingerprints over in several pieces.
                var read = 0;
                int count;
                while (read < data.Length && (count = stream.Read(data, read, data.Length - read)) > 0)
                {
                    read += count;
                }

                Debug.Assert(read == data.Length, "Something is wrong!");
                return data;
            }
        }
    }
}
