using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Threading;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Common.Contracts.Cloud;

namespace Replay.Core.Contracts.Backup
{
    /// <summary>
    /// The folders and files of an archive at one location: segments, and in each the cores,
    /// machines, volumes and epochs whose images it holds.
    /// </summary>
    public interface IDiskLayoutHelper
    {
        /// <summary>
        /// The root folder that this helper created for a new archive; null when it existed.
        /// </summary>
        string CreatedDirectory { get; }

        IEnumerable<BackupLayoutItem> Segments { get; }

        IEnumerable<BackupItemInfo> GetItemInfos(Guid coreId, IEnumerable<Guid> agentIds);

        IEnumerable<string> GetEncryptionKeyIds(uint segmentNumber, Guid coreId);

        string GetCoreInfoKeysPath(uint segmentNumber, Guid coreId, string keyId);

        string GetSegmentPath(uint segmentNumber);

        string GetAgentEpochPath(uint segmentNumber, Guid coreId, Guid agentId, Guid volumeId, uint epochNumber);

        string GetAgentEpochVolumeImageInfoPath(uint segmentNumber, Guid coreId, Guid agentId, Guid volumeId, uint epochNumber);

        string GetAgentVolumeMountIndexTempDirectory(Guid jobId);

        void DeleteCorruptedData(Guid coreId, IEnumerable<Guid> agentIds);

        void DeleteSegments(Guid coreId, IEnumerable<uint> segmentNumbers);

        bool IsDirectory(string path);

        bool IsDirectoryExists(string directoryPath);

        bool IsFileExists(string filePath);

        void CreateDirectory(string path);

        void DeleteDirectory(string path);

        long GetDirectorySize(string directoryPath);

        long GetFileSize(string fileName);

        T ReadObject<T>(string filePath);

        void WriteObject<T>(T item, string filePath, CancellationToken cancellationToken);

        Stream GetReader(string filePath, CancellationToken cancellationToken);

        Stream GetWriter(string filePath, CancellationToken cancellationToken);

        void CopyFile(string sourcePath, string targetPath);
    }
}
