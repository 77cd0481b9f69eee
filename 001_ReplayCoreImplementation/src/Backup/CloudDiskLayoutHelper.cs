/*
 * Maps the file and folder operations of the disk layout base class onto a cloud storage provider,
 * with every call scoped to the one container name fixed at construction. Reads, writes, size and
 * existence checks, copies, listings and deletions each pass the given path to the matching
 * ICloudProvider call. Object reads and writes go through the DataContractSerialization cloud
 * helpers instead.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Backup;

namespace Replay.Core.Implementation.Backup
{
    public class CloudDiskLayoutHelper : DiskLayoutHelper, ICloudDiskLayoutHelper
    {
        /// <summary>
        /// Every provider call below passes this name, so one instance only ever works inside a
        /// single container.
        /// </summary>
        private readonly string _containerName;
        /// <summary>
        /// The path goes to the base class, while the provider and container are kept here for the
        /// overrides.
        /// </summary>
        public CloudDiskLayoutHelper(string containerName, string path, ICloudProvider cloudProvider) : base(path)
        {
            Provider = cloudProvider;
            _containerName = containerName;
        }

        public ICloudProvider Provider { get; private set; }
        public string ContainerName => _containerName;

        /// <summary>
        /// The body is empty, so creating a directory through this helper makes no provider call at
        /// all.
        /// </summary>
        public override void CreateDirectory(string path)
        {
        }

        public override void DeleteDirectory(string path)
        {
            Provider.DeleteFolder(_containerName, path);
        }

        public override long GetDirectorySize(string directoryPath)
        {
            return Provider.GetFolderSize(_containerName, directoryPath);
        }

        public override long GetFileSize(string fileName)
        {
            return Provider.GetFileSize(_containerName, fileName);
        }

        public override bool IsDirectoryExists(string directoryPath)
        {
            return Provider.IsFolderExists(_containerName, directoryPath);
        }

        public override bool IsFileExists(string filePath)
        {
            return Provider.IsFileExists(_containerName, filePath);
        }

        public override T ReadObject<T>(string filePath)
        {
            return DataContractSerialization.ContractObjectFromCloud<T>(filePath, Provider, ContainerName);
        }

        public override Stream GetReader(string filePath, CancellationToken cancellationToken)
        {
            return Provider.GetReader(_containerName, filePath, cancellationToken);
        }

        public override Stream GetWriter(string filePath, CancellationToken cancellationToken)
        {
            return Provider.GetWriter(_containerName, filePath, cancellationToken, null);
        }

        public override void WriteObject<T>(T item, string filePath, CancellationToken cancellationToken)
        {
            DataContractSerialization.ContractObjectToCloud(item, filePath, Provider, _containerName, cancellationToken);
        }

        /// <summary>
        /// Source and target are both resolved in the same container, so this copies within it and
        /// never across containers.
        /// </summary>
        public override void CopyFile(string sourcePath, string targetPath)
        {
            Provider.CopyFile(_containerName, sourcePath, _containerName, targetPath);
        }

        /// <summary>
        /// ToArray runs the provider listing once, at call time, and keeps only each item's Path,
        /// so enumerating the result later makes no further provider calls.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<string> EnumerateFiles(string path)
        {   
            return Provider.ListFiles(_containerName, path).Select(x=>x.Path).ToArray();
        }

        protected override System.Collections.Generic.IEnumerable<string> EnumerateDirectories(string path)
        {   
            return Provider.ListFolders(_containerName,path).Select(x=>x.Path).ToArray();
        }

        /// <summary>
        /// Returns null for every root path given, whatever the container holds.
        /// </summary>
        protected override string GetRootOfNotExistingPartOfRootPath(string rootPath)
        {
            return null;
        }

        protected override void DeleteFile(string filePath)
        {
            Provider.DeleteFile(_containerName, filePath);
        }
    }
}
