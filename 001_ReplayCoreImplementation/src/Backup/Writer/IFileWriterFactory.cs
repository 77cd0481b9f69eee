/*
 * Declares creation of archive data and index file writers for three targets: local paths, network
 * paths with a timeout and cancellation token, and cloud containers reached through a provider.
 * Index writers also take the backup version, and a data writer can also wrap an already-open file
 * stream.
 */
using System;
using System.IO;
using System.Threading;

using Replay.Common.Contracts.Cloud;
using Replay.Core.Contracts.Backup;
using Replay.Core.Implementation.RecoveryPoints;

namespace Replay.Core.Implementation.Backup.Writer
{
    public interface IFileWriterFactory
    {
        IDataFileWriter CreateDataWriter(string path);

        IDataFileWriter CreateNetworkDataWriter(string path, TimeSpan networkTimeout, CancellationToken cancellationToken);

        IIndexFileWriter<IndexEntry> CreateIndexWriter(string path, BackupVersion backupVersion);

        IIndexFileWriter<IndexEntry> CreateNetworkIndexWriter(string path, BackupVersion backupVersion, TimeSpan networkTimeout,
            CancellationToken cancellationToken);

        /// <summary>
        /// Cloud writers take an Action&lt;ulong&gt; through which write progress is reported.
        /// </summary>
        IDataFileWriter CreateCloudDataWriter(string path, ICloudProvider cloudProvider, string containerName,
            CancellationToken token, Action<ulong> progresser);

        IIndexFileWriter<IndexEntry> CreateCloudIndexWriter(string path, BackupVersion backupVersion, ICloudProvider cloudProvider,
            string containerName, CancellationToken cancellationToken, Action<ulong> progressCallback);

        IDataFileWriter CreateDataWriter(FileStream stream);
    }
}
