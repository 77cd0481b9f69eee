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
    }
}
