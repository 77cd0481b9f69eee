using System;
using System.Collections.Generic;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob
{
    /// <summary>
    /// The blobs (virtual disks and the files beside them) of an Azure storage account.
    /// </summary>
    public interface IWindowsAzurePageBlobManager
    {
        /// <summary>
        /// The blobs directly in the folder of the container, by their address, each with its name (the folder
        /// prefix included, "folder/disk0.vhd"). A missing container has none.
        /// </summary>
        IDictionary<string, string> ListBlobs(StorageAccountLocalPath path);

        /// <summary>
        /// Deletes the blob of the container named <paramref name="blobName"/> (the folder prefix included), when it is there.
        /// </summary>
        void DeleteBlob(string containerName, string blobName);

        /// <summary>
        /// Copies a blob (a virtual disk) inside the storage account, waiting until the copy is done, and returns the
        /// address of the copy. The target container is made when missing.
        /// </summary>
        Uri CopyBlob(string sourceContainerName, string sourceBlobName, string targetContainerName, string targetBlobName);
    }
}
