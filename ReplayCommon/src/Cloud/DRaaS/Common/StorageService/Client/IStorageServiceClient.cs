using System;

using Replay.Common.Containers.Contracts.Collections;

namespace Cloud.DRaaS.Common.StorageService.Client
{
    /// <summary>
    /// Reads the snapshot files of the replicated volume images that the cloud storage service keeps.
    /// </summary>
    public interface IStorageServiceClient : IDisposable
    {
        /// <summary>
        /// Tells the service that the open file is still used, so it is not closed for inactivity.
        /// </summary>
        void KeepAlive(IRemoteFileHandle fileHandle);

        /// <summary>
        /// The name of the file that takes the writes made over a snapshot file.
        /// </summary>
        string GetWritableFileName(string fileName);

        bool FileExist(string fileName);

        /// <summary>
        /// The blocks the file and its parents hold.
        /// </summary>
        IBitmap GetFileCumulativeBitmap(string fileName);

        /// <summary>
        /// The blocks the file itself holds.
        /// </summary>
        IBitmap GetFileIndividualBitmap(string fileName);

        /// <summary>
        /// Opens a snapshot file (decrypted with the key's passphrase when it is encrypted); a writable opening sends
        /// the writes to the file's writable file, which is made when missing.
        /// </summary>
        IRemoteFileHandle OpenFile(string fileName, string encryptionSecretKeyId, string passphrase, bool writable);

        /// <summary>
        /// Reads the bytes of the file (with its parents' under unwritten blocks) at the offset.
        /// </summary>
        byte[] Read(IRemoteFileHandle fileHandle, ulong offset, uint length);

        void Write(IRemoteFileHandle fileHandle, ulong offset, byte[] data);

        void Flush(IRemoteFileHandle fileHandle);

        void CloseFile(IRemoteFileHandle fileHandle);
    }
}
