/*
 * Stores one protobuf-serialized object of type T in an O3E data file and caches the last object
 * read or written in a weak reference. The file holds an 8-byte length prefix, written with
 * BitConverter, followed by the serialized bytes. Instances that share a file path also share one
 * lock object from a static dictionary, so their reads and writes of that file are serialized. If
 * the file is empty on first read, a new default T is created and written back.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Implementation.DedupeVolumeManager;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public class O3EDataContractSerializer<T> where T : class, new()
    {
        /// <summary>
        /// Maps each file path to its lock object. Entries are added but never removed, and TryAdd
        /// keeps the first object added for a path.
        /// </summary>
        static readonly ConcurrentDictionary<String, Object> _metadataFileLocks = new ConcurrentDictionary<String, Object>();
        readonly IO3EDataFile _dataFile;
        /// <summary>
        /// Held weakly, so a cached contract can be collected, and the next read then goes back to
        /// the file.
        /// </summary>
        readonly WeakReference<T> _cachedDataContract = new WeakReference<T>(null);

        public O3EDataContractSerializer(IO3EDataFile dataFile)
        {
            _dataFile = dataFile;
            _metadataFileLocks.TryAdd(_dataFile.FullPath, new Object());
        }

        public T ReadDataContract()
        {
            T dataContract;
            // A live cached object is returned without taking the lock or touching the file.
            if (!_cachedDataContract.TryGetTarget(out dataContract))
            {
                var dataContractWasCreated = false;
                lock (GetFileLock())
                {
                    using (var reader = _dataFile.StartReadingStashed(ReadPriority.None))
                    {
                        // A zero-size file has never been written; a new T is used, and it is
                        // stored once the reader is disposed.
                        if (reader.Size == 0)
                        {
                            dataContract = new T();
                            _cachedDataContract.SetTarget(dataContract);
                            dataContractWasCreated = true;
                        }
                        else
                        {
                            var stream = ReadStreamFromFile(reader);
                            dataContract = (T)ProtoBufTypeModel.TypeModel.Deserialize(stream, null, typeof(T));
                            _cachedDataContract.SetTarget(dataContract);
                        }
                    }
                }

                // The write runs after the lock and the reader's using block have been left.
                if (dataContractWasCreated)
                {
                    WriteDataContract(dataContract);
                }
            }
            return dataContract;
        }

        public void WriteDataContract(T dataContract)
        {
            lock (GetFileLock())
            {
                using (var writer = _dataFile.StartWritingStashed())
                {
                    try
                    {
                        // Updates the cache before serializing, so later reads return this
                        // instance.
                        _cachedDataContract.SetTarget(dataContract);
                        using (var stream = new MemoryStream())
                        {
                            ProtoBufTypeModel.TypeModel.Serialize(stream, dataContract);
                            WriteStreamToFile(writer, stream);
                        }
                    }
                    catch (Exception)
                    {
                        // Restores the file to its stashed state before rethrowing, so a failed
                        // serialization or write leaves the previous contents.
                        writer.RevertChangesToStashedCondition();
                        throw;
                    }
                }
            }
        }

        Object GetFileLock()
        {
            return _metadataFileLocks[_dataFile.FullPath];
        }

        static void WriteStreamToFile(IO3EDataFileStashedReaderWriter writer, MemoryStream stream)
        {
            var streamSize = (UInt64)stream.Length;
            var sizeBytes = BitConverter.GetBytes(streamSize);
            // An empty payload writes only the 8-byte zero prefix, which ReadStreamFromFile turns
            // back into an empty stream.
            if (streamSize != 0)
            {
                var dataBytes = stream.ToArray();
                writer.Write(0, (UInt64)sizeBytes.Length, sizeBytes);
                writer.Write((UInt64)sizeBytes.Length, (UInt64)dataBytes.Length, dataBytes);
                writer.Flush();
            }
            else
            {
                writer.Write(0, (UInt64)sizeBytes.Length, sizeBytes);
                writer.Flush();
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is return value")]
        static Stream ReadStreamFromFile(IO3EDataFileStashedReader reader)
        {
            var sizeBytes = new Byte[sizeof(UInt64)];
            var numBytesRead = reader.Read(sizeBytes, 0, (UInt64)sizeBytes.Length);
            // Fewer than 8 bytes means the length prefix is missing or cut short.
            if (numBytesRead < (UInt64)(sizeBytes.Length))
            {
                throw new InvalidOperationException(O3ELocalization.ReadFileLenghtFailed);
            }
            var streamSize = BitConverter.ToUInt64(sizeBytes, 0);
            if (streamSize != 0)
            {
                var dataBytes = new Byte[streamSize];
                // The payload starts right after the 8-byte prefix.
                numBytesRead = reader.Read(dataBytes, (UInt64)sizeBytes.Length, streamSize);
                if (numBytesRead < (UInt64)(dataBytes.Length))
                {
                    throw new InvalidOperationException(O3ELocalization.ReadDataFailed);
                }
                return new MemoryStream(dataBytes);
            }
            return new MemoryStream();
        }
    }
}
