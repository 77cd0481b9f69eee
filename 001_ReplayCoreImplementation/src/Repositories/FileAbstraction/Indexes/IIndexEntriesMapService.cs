/*
 * Declares the service that loads its own configuration and builds index entries maps, the
 * per-block record id maps of a DVM volume image or of a backup-based snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Contracts.BootCdBuilder.Exceptions;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Backup.Reader;
using Replay.Core.Implementation.BackupStorage;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    public interface IIndexEntriesMapService
    {
        /// <summary>
        /// Returns the settings, among them the folder of on-disk maps.
        /// </summary>
        IndexEntriesMapServiceConfiguration ReadConfiguration();

        /// <summary>
        /// Unlike BuildBackupBasedMap, this returns the concrete BackupBasedIndexEntriesMap and
        /// takes no progress callback or cancellation token.
        /// </summary>
        BackupBasedIndexEntriesMap GetAndRetainBackupBasedMap(BackupBasedVolumeSnapshot snapshot, bool includePreviousWrites, bool isWritable);

        /// <summary>
        /// Returns the full IIndexEntriesMap, which is disposable and carries a reference count,
        /// while the backup-based build returns only the base interface.
        /// </summary>
        IIndexEntriesMap BuildMap(IVolumeImage volumeImage, bool includePreviousWrites, bool isWritable, ProgressCallback progressCallback, CancellationToken cancellationToken);

        IIndexEntriesMapBase BuildBackupBasedMap(BackupBasedVolumeSnapshot snapshot, bool includePreviousWrites, bool isWritable, ProgressCallback progressCallback, CancellationToken cancellationToken);
    }
}
