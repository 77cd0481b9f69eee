/*
 * Builds a seed-volume snapshot whose individual block bitmap is loaded from a stream the caller
 * supplies. Its file identifier can also be set from outside, and the snapshot file's path and
 * open info can be handed out as remote file info. The shared building logic is in the base class;
 * this class overrides the snapshot origin, the bitmap source and how the data file is created.
 */
using System;
using System.Globalization;
using System.IO;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;

namespace Replay.Core.Implementation.O3E.Phantom
{
    internal class O3EDirectVolumeSnapshotBuilder : O3EVolumeSnapshotBuilderBase, Replay.Core.Contracts.O3E.Phantom.IO3EDirectVolumeSnapshotBuilder
    {
        public O3EDirectVolumeSnapshotBuilder(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry,
            O3EVolumeSnapshotRelationsInfo relationsInfo,
            IO3EDeviceInternal device,
            UInt64 totalCapacityInBytes,
            String encryptionKeyId,
            O3EVersionInfo versionInfo)
            : base(volumeSnapshotRegistry, relationsInfo, device, totalCapacityInBytes, encryptionKeyId, versionInfo, true)
        {
        }

        protected override O3EVolumeSnapshotOrigin SnapshotOrigin
        {
            get { return O3EVolumeSnapshotOrigin.SeedVolume; }
        }

        /// <summary>
        /// Replaces any earlier bitmap with a new SparseBitmap filled from the stream. Until this
        /// is called, GetIndividualBitmap returns null.
        /// </summary>
        public void SetSnapshotIndividualBitmap(Stream bitmap)
        {
            _individualBlockBitmap = new SparseBitmap();
            _individualBlockBitmap.Load(bitmap);
        }

        /// <summary>
        /// Changes SnapshotFileOpenInfo directly, so GetRemoteSnapshotFileInfo called afterwards
        /// carries this Scid.
        /// </summary>
        public void SetSnapshotFileScid(UInt64 scid)
        {
            SnapshotFileOpenInfo.Scid = scid;
        }

        public O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo()
        {
            return new O3ERemoteSnapshotFileInfo
            {
                FullPath = SnapshotFileFullPath,
                OpenInfo = SnapshotFileOpenInfo
            };
        }

        protected override IBitmap GetIndividualBitmap()
        {
            return _individualBlockBitmap;
        }

        protected override IO3ESnapshotDataFile CreateSnapshotDataFile(IO3EDirectory parentDirectory, O3ESnapshotFileOpenInfo openInfo,
            String snapshotName,
            String specificationSuffix)
        {
            // Lets the base class create the file, then disposes what it returns at once.
            using (base.CreateSnapshotDataFile(parentDirectory, openInfo, snapshotName, specificationSuffix))
            {
            }

            // The file name without extension is "{snapshotName}-{specificationSuffix}", for
            // example "snap-data" for "snap" and "data"; the file is looked up again by that name
            // and wrapped with the given open info.
            var filenameNoExtension = String.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotName, specificationSuffix);
            var dataFile = parentDirectory.FindFile(filenameNoExtension, true, false);

            return new O3ESnapshotDataFile(dataFile, openInfo, VolumeSnapshotRegistry.LowLevelConfiguration);
        }

        IBitmap _individualBlockBitmap;
    }
}
