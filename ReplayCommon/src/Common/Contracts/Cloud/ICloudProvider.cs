/*
 * Defines a provider-neutral contract for cloud storage, where every item is addressed by a
 * container name and a path inside that container. It covers listing, upload and download of files
 * and folders, deletion, size and existence checks, raw streams, server-side copies and account
 * checks. Each transfer method takes a cancellation token and a progress callback that receives
 * unsigned counts; GetWriter takes a callback too. The interface extends IDisposable, so whoever
 * creates a provider owns it and disposes it after use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Threading;
using Replay.Common.Contracts.Cloud.Metadata;

namespace Replay.Common.Contracts.Cloud
{
    public interface ICloudProvider : IDisposable
    {
        IEnumerable<CloudItem> ListContainers();

        IEnumerable<CloudItem> ListFolders(string containerName, string path);

        IEnumerable<CloudItem> ListFiles(string containerName, string path);

        IEnumerable<CloudItem> ListAllItems(string containerName);

        void UploadFile(string containerName, string filePath, string cloudPath, FileLoadOption fileLoadOption, CancellationToken cancellationToken, Action<ulong> progressCallback);

        void UploadFolder(string containerName, string folderPath, string cloudPath, FileLoadOption fileLoadOption, CancellationToken cancellationToken, Action<ulong> progressCallback);

        void DownloadFile(string containerName, string cloudPath, string targetPath, FileLoadOption fileLoadOption, CancellationToken cancellationToken, Action<ulong> progressCallback);

        void DownloadFolder(string containerName, string cloudPath, string targetPath, FileLoadOption fileLoadOption, CancellationToken cancellationToken, Action<ulong> progressCallback);

        void DeleteContainer(string containerName);

        void DeleteFolder(string containerName, string path);

        void DeleteFile(string containerName, string path);

        long GetFolderSize(string containerName, string path);

        long GetFileSize(string containerName, string path);

        bool IsFolderExists(string containerName, string path);

        bool IsFileExists(string containerName, string path);

        /// <summary>
        /// Both stream methods hand the caller a stream that the caller must dispose; they do not
        /// wrap a whole transfer the way the upload and download methods do.
        /// </summary>
        Stream GetReader(string containerName, string path, CancellationToken cancellationToken);

        Stream GetWriter(string containerName, string path, CancellationToken cancellationToken, Action<ulong> progressCallback);

        void CopyFile(string sourceContainerName, string sourcePath, string targetContainerName, string targetPath);

        void VerifyConnect();

        /// <summary>
        /// The declared type is the empty base class. Azure providers can return
        /// AzureAccountMetadata, which the base contract lists as a known type.
        /// </summary>
        AccountMetadata GetAccountMetadata();

        bool IsArchiveAvailable();
    }
}
