/*
 * Each public call turns into one request. Call checks that the client is not disposed, has the
 * composer pack the arguments, sends them with the operation name over the communication client,
 * and unpacks the reply as the expected type. Open files are passed to the service by their
 * HandleId only. Bitmaps come back as saved bytes and are loaded into a SparseBitmap, and a null
 * or empty reply gives an empty bitmap. Dispose(bool) here only sets a flag, so later calls throw
 * ObjectDisposedException.
 */
using System;
using System.IO;
using Cloud.DRaaS.Common.Contracts.ClientIdentification;
using Cloud.DRaaS.Common.Contracts.CloudStorage;
using Cloud.DRaaS.Common.StorageService.Common;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Common.Containers.Implementation.Collections;

namespace Cloud.DRaaS.Common.StorageService.Client
{
    /// <summary>
    /// Reads (and, for a writable mount, writes) the snapshot files of the cloud storage service: each call is one
    /// composed request over the communication client.
    /// </summary>
    public class StorageServiceClient : IStorageServiceClient
    {
        private readonly RequestResponseStreamComposer _composer;
        private readonly IStorageServiceCommunicationClient _communicationClient;
        private readonly IMemoryAllocator _memoryAllocator;
        /// <summary>
        /// Set by Dispose and checked by Call before every request.
        /// </summary>
        private bool _disposed;

        public StorageServiceClient(RequestResponseStreamComposer composer, IStorageServiceCommunicationClient communicationClient,
            IMemoryAllocator memoryAllocator, ClientId clientId)
        {
            _composer = composer;
            _communicationClient = communicationClient;
            _memoryAllocator = memoryAllocator;
            ClientId = clientId;
        }

        protected ClientId ClientId { get; private set; }

        public void KeepAlive(IRemoteFileHandle fileHandle)
        {
            // Call<object> is used where the answer is not needed; the unpacked reply is dropped.
            Call<object>("KeepAlive", fileHandle.HandleId);
        }

        public string GetWritableFileName(string fileName)
        {
            // The name is made locally from the snapshot name, with no request: "a.snap" gives
            // "a.snap.writable".
            return StorageFileNames.GetWritableFileName(fileName);
        }

        public bool FileExist(string fileName)
        {
            return Call<bool>("FileExists", fileName);
        }

        public IBitmap GetFileCumulativeBitmap(string fileName)
        {
            return LoadBitmap(Call<byte[]>("GetFileCumulativeBitmap", fileName));
        }

        public IBitmap GetFileIndividualBitmap(string fileName)
        {
            return LoadBitmap(Call<byte[]>("GetFileIndividualBitmap", fileName));
        }

        public IRemoteFileHandle OpenFile(string fileName, string encryptionSecretKeyId, string passphrase, bool writable)
        {
            var handle = Call<RemoteFileHandle>("OpenFile", fileName, encryptionSecretKeyId, passphrase, writable);
            // A null reply becomes an exception here, so callers never get a null handle.
            if (handle == null)
                throw new InvalidOperationException("The storage service did not open the file " + fileName);
            return handle;
        }

        public byte[] Read(IRemoteFileHandle fileHandle, ulong offset, uint length)
        {
            // A null reply becomes an empty array, so callers can read Length without a null
            // check.
            return Call<byte[]>("Read", fileHandle.HandleId, offset, length) ?? new byte[0];
        }

        public void Write(IRemoteFileHandle fileHandle, ulong offset, byte[] data)
        {
            Call<object>("Write", fileHandle.HandleId, offset, _composer.ComposeDataBlock(data));
        }

        public void Flush(IRemoteFileHandle fileHandle)
        {
            Call<object>("Flush", fileHandle.HandleId);
        }

        public void CloseFile(IRemoteFileHandle fileHandle)
        {
            Call<object>("CloseFile", fileHandle.HandleId);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }

        protected T Call<T>(string operation, params object[] arguments)
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);

            // The operation name travels beside the packed arguments, not inside them. The
            // composer sees only the values in order, so the order of the arguments must match
            // what the service expects.
            var response = _communicationClient.Send(operation, _composer.ComposeRequest(arguments));
            return _composer.DecomposeResponse<T>(response);
        }

        protected static IBitmap LoadBitmap(byte[] data)
        {
            var bitmap = new SparseBitmap();
            // No data means no blocks, so an empty bitmap is returned instead of loading from an
            // empty stream.
            if (data != null && data.Length > 0)
            {
                using (var stream = new MemoryStream(data, false))
                {
                    bitmap.Load(stream);
                }
            }
            return bitmap;
        }

        protected static byte[] SaveBitmap(IBitmap bitmap)
        {
            // A null bitmap saves to null, which LoadBitmap reads back as an empty bitmap.
            if (bitmap == null)
                return null;
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream);
                return stream.ToArray();
            }
        }

        protected RequestResponseStreamComposer Composer
        {
            get { return _composer; }
        }
    }
}
