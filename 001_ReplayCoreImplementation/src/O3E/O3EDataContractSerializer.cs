/*
 * Stores one protobuf-serialized object of type T in an O3E data file and keeps it in memory after
 * the first read or write. The file holds an 8-byte length in BitConverter's machine byte order,
 * then that many serialized bytes, so trailing unused bytes are ignored. ReadDataContract creates
 * and saves a default T when the file is empty; WriteDataContract replaces both the cached object
 * and the file content.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.O3E.Contracts;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.O3E.DR;

namespace Replay.Core.Implementation.O3E
{
    public class O3EDataContractSerializer<T> where T : class, new()
    {
        private readonly IO3EDataFile _dataFile;
        /// <summary>
        /// Once set, reads return this object without touching the file; only WriteDataContract
        /// replaces it.
        /// </summary>
        private T _cachedDataContract;

        public O3EDataContractSerializer(IO3EDataFile dataFile)
        {
            _dataFile = dataFile;
        }

        public T ReadDataContract()
        {
            if (_cachedDataContract == null)
            {
                bool isNewDataContract = false;

                using (var dataReader = _dataFile.StartReading())
                {
                    // A zero-size file counts as never written, so a default T is created instead
                    // of deserializing.
                    if (dataReader.Size == 0)
                    {
                        _cachedDataContract = new T();
                        isNewDataContract = true;
                    }
                    else
                    {
                        Stream stream = ReadStreamFromFile(dataReader);
                        _cachedDataContract = (T) ProtoBufTypeModel.TypeModel.Deserialize(stream, null, typeof(T));
                    }
                }

                // The default object is saved only after the reader is disposed, outside the
                // reading scope.
                if (isNewDataContract)
                {
                    WriteDataContract(_cachedDataContract);
                }
            }

            return _cachedDataContract;
        }

        public void WriteDataContract(T dataContract)
        {
            using (var dataWriter = _dataFile.StartWriting())
            {
                // The cache is updated before serializing, so it holds the new object even if the
                // write then throws.
                _cachedDataContract = dataContract;
                using (var stream = new MemoryStream())
                {
                    ProtoBufTypeModel.TypeModel.Serialize(stream, _cachedDataContract);
                    
                    WriteStreamToFile(dataWriter, stream);
                }
            }
        }

        private static void WriteStreamToFile(IO3EDataFileWriter writer, MemoryStream stream)
        {
            // Количество байт в потоке. Требуется для того, чтобы в дальнейшем прочитать ровно
            // столько же байт из О3Е - в конец файла могут входить неиспользуемые байты
            ulong size = (ulong)stream.Length;
            // For a 300-byte payload the file gets the value 300 in bytes 0 to 7 and the payload
            // in bytes 8 to 307.
            var sizeBytes = BitConverter.GetBytes(size);

            using (var sizeBuffer = new AdHocBuffer<byte>(sizeBytes))
            {
                writer.Write(sizeBuffer, 0, (ulong) sizeBuffer.Length);
            }

            // An empty payload writes only the length prefix.
            if (size != 0)
            {
                var dataBytes = stream.ToArray();
                using (var dataBuffer = new AdHocBuffer<byte>(dataBytes))
                {
                    writer.Write(dataBuffer, (ulong)sizeBytes.Length, (ulong)dataBuffer.Length);
                }
            }

            writer.Flush();
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is return value")]
        private static Stream ReadStreamFromFile(IO3EDataFileReader reader)
        {
            // Количество байт в потоке. требуется для того, чтобы прочитать ровно столько
            // же байт из О3Е - в конец файла могут входить неиспользуемые байты
            var sizeBytes = new byte[8];
            using (var sizeBuffer = new AdHocBuffer<byte>(sizeBytes))
            {
                var bytesRead = reader.Read(sizeBuffer, 0, (ulong) sizeBuffer.Length);
                // A short read of the prefix throws instead of decoding a partial length.
                if (bytesRead < (ulong)sizeBuffer.Length)
                {
                    throw new InvalidOperationException(O3ELocalization.ReadFileLenghtFailed);
                }
            }

            // Decoded in the same BitConverter byte order used when writing.
            ulong size = BitConverter.ToUInt64(sizeBytes, 0);
            if (size != 0)
            {
                byte[] dataBytes = new byte[size];
                using (var dataBuffer = new AdHocBuffer<byte>(dataBytes))
                {
                    var bytesRead = reader.Read(dataBuffer, (ulong) sizeBytes.Length, (ulong) dataBuffer.Length);
                    // A short payload read throws rather than handing truncated data to the
                    // deserializer.
                    if (bytesRead < (ulong) dataBuffer.Length)
                    {
                        throw new InvalidOperationException(O3ELocalization.ReadDataFailed);
                    }
                }

                return new MemoryStream(dataBytes);
            }
            
            // A zero length gives the deserializer an empty stream.
            return new MemoryStream();
        }
    }
}
