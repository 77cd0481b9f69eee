/*
 * Callers register volumes, with their read-only mounts and stored target metadata, through
 * AddVolume, and disks through AddDisk. ProcessDisksAndVolumes then computes one block bitmap per
 * volume and one sector bitmap per disk, and the Get methods return them. The required order is:
 * add everything, process once, then query. A query before processing, or for an object never
 * added, throws KeyNotFoundException. All maps are keyed by object identity, so callers must pass
 * the very metadata instances they added. GetNewVolumeCustomMetadata and GetNewDiskCustomMetadata
 * give the strings that SelectVolumeBlocks and ShouldRecreateDisk compare against on a later
 * export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// Decides what an export copies. A volume's custom metadata on the target is the id of the volume image last
    /// exported into it: when that image is an earlier one of the same chain, only the blocks changed since it are
    /// copied; otherwise (first export, another chain, a full export asked for) every allocated block. A disk's own
    /// sectors (partition tables and the like) are always copied; its custom metadata is its layout, and a disk whose
    /// layout changed (or is unknown) is recreated.
    /// </summary>
    public sealed class VolumeBlockExportSelector : IVolumeBlockExportSelector
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// When true, stored volume ids are ignored, so every allocated block is exported and every
        /// disk is recreated.
        /// </summary>
        private readonly bool _forceFullExport;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// The volume maps share keys: an added volume is in _volumeMounts and
        /// _volumeCustomMetadata, and after processing also in _blocksToExport. The same goes for
        /// _diskCustomMetadata and _sectorsToExport on the disk side.
        /// </summary>
        private readonly Dictionary<IVolumeMetadata, IVolumeImageReadOnlyMount> _volumeMounts = new Dictionary<IVolumeMetadata, IVolumeImageReadOnlyMount>(SameObject<IVolumeMetadata>.Comparer);
        private readonly Dictionary<IVolumeMetadata, string> _volumeCustomMetadata = new Dictionary<IVolumeMetadata, string>(SameObject<IVolumeMetadata>.Comparer);
        private readonly Dictionary<IDiskMetadata, string> _diskCustomMetadata = new Dictionary<IDiskMetadata, string>(SameObject<IDiskMetadata>.Comparer);
        private readonly Dictionary<IVolumeMetadata, IBitmap> _blocksToExport = new Dictionary<IVolumeMetadata, IBitmap>(SameObject<IVolumeMetadata>.Comparer);
        private readonly Dictionary<IDiskMetadata, IBitmap> _sectorsToExport = new Dictionary<IDiskMetadata, IBitmap>(SameObject<IDiskMetadata>.Comparer);

        public VolumeBlockExportSelector(bool forceFullExport, CancellationToken cancellationToken)
        {
            _forceFullExport = forceFullExport;
            _cancellationToken = cancellationToken;
        }

        public void AddVolume(IVolumeMetadata volumeMetadata, IVolumeImageReadOnlyMount readOnlyMount, string customMetadata)
        {
            if (readOnlyMount == null)
            {
                throw new ArgumentNullException("readOnlyMount");
            }

            // Both Adds use the same key, so adding the same metadata object twice throws on the
            // first Add and neither map changes.
            _volumeMounts.Add(volumeMetadata, readOnlyMount);
            _volumeCustomMetadata.Add(volumeMetadata, customMetadata);
        }

        public void AddDisk(IDiskMetadata diskMetadata, string customMetadata)
        {
            // customMetadata may be null or stale. Since GetNewDiskCustomMetadata never returns
            // null, a null value always makes ShouldRecreateDisk true.
            _diskCustomMetadata.Add(diskMetadata, customMetadata);
        }

        public void ProcessDisksAndVolumes()
        {
            foreach (var volume in _volumeMounts)
            {
                // Cancellation is checked before each volume and each disk, so a cancel stops at
                // the next item. Bitmaps computed so far stay in the maps.
                _cancellationToken.ThrowIfCancellationRequested();
                _blocksToExport[volume.Key] = SelectVolumeBlocks(volume.Value, _volumeCustomMetadata[volume.Key]);
            }

            foreach (IDiskMetadata disk in _diskCustomMetadata.Keys)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                _sectorsToExport[disk] = SelectDiskSectors(disk);
            }
        }

        public IBitmap GetBlocksToExport(IVolumeMetadata volumeMetadata)
        {
            // Throws KeyNotFoundException unless this exact volume object was added and then
            // processed.
            return _blocksToExport[volumeMetadata];
        }

        public IBitmap GetSectorsToExport(IDiskMetadata diskMetadata)
        {
            return _sectorsToExport[diskMetadata];
        }

        public bool ShouldRecreateDisk(IDiskMetadata diskMetadata)
        {
            // The stored layout string is compared ordinally with one rebuilt from the current
            // metadata. For example, a disk grown since the last export has a different first
            // field and is recreated. Throws for a disk that was never added.
            return _forceFullExport || _diskCustomMetadata[diskMetadata] != GetNewDiskCustomMetadata(diskMetadata);
        }

        public void CascadeFailures(IEnumerable<IRecoveryPointDiskMetadata> failedDisks, IEnumerable<IRecoveryPointVolumeMetadata> failedVolumes,
            ICollection<IRecoveryPointDiskMetadata> cascadeFailedDisks, ICollection<IRecoveryPointVolumeMetadata> cascadeFailedVolumes)
        {
            // A volume can't be complete on the target when a disk it lies on failed.
            var failed = new HashSet<IRecoveryPointVolumeMetadata>(failedVolumes, SameObject<IRecoveryPointVolumeMetadata>.Comparer);
            // Failed disks are matched to volumes by disk Number, not by object. So a volume whose
            // Disks list holds any disk metadata with a failed number cascades.
            var failedDiskNumbers = new HashSet<uint>(failedDisks.Select(x => x.Number));
            // Only added volumes whose metadata is an IRecoveryPointVolumeMetadata are checked.
            // Volumes already in failedVolumes are skipped so they aren't reported twice. A null
            // Disks list never cascades.
            foreach (var volume in _volumeMounts.Keys.OfType<IRecoveryPointVolumeMetadata>())
            {
                if (!failed.Contains(volume) && volume.Disks != null && volume.Disks.Any(d => failedDiskNumbers.Contains(d.Number)))
                {
                    cascadeFailedVolumes.Add(volume);
                }
            }
        }

        public string GetNewVolumeCustomMetadata(IVolumeMetadata volumeMetadata)
        {
            // This is the id of the image mounted for this volume. A later export finds it again
            // by walking back through PreviousImage links.
            return _volumeMounts[volumeMetadata].VolumeImage.Id;
        }

        public string GetNewDiskCustomMetadata(IDiskMetadata diskMetadata)
        {
            // Example: capacity 107374182400, 512 bytes per sector and ranges (0, 34) and (100, 2)
            // give "107374182400|512|<style>|0+34,100+2". A disk with no ranges ends in an empty
            // field. A change in any of the four parts makes the string differ.
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}", diskMetadata.Capacity, diskMetadata.BytesPerSector, diskMetadata.PartitionStyle,
                string.Join(",", GetDiskMetadataSectors(diskMetadata).Select(x => x.SectorOffset + "+" + x.SectorLength)));
        }

        public void Dispose()
        {
            // Only the computed bitmaps are dropped. The mounts and stored metadata stay in their
            // maps, and the mounts are not disposed here.
            _blocksToExport.Clear();
            _sectorsToExport.Clear();
        }

        private IBitmap SelectVolumeBlocks(IVolumeImageReadOnlyMount mount, string customMetadata)
        {
            IVolumeImage image = mount.VolumeImage;
            // A forced export, or a null or empty stored id, skips the lookup. Otherwise the
            // stored id is searched for backwards from the image being exported.
            IVolumeImage exported = _forceFullExport || string.IsNullOrEmpty(customMetadata) ? null : FindInChain(image, customMetadata);
            if (exported == null)
            {
                _logger.Debug("Volume image {0}: exporting every allocated block", image.DisplayName);
                return mount.GetAllocatedBlocks();
            }

            // Reference equality means the target already holds this very image. The result is a
            // new bitmap with the allocated bitmap's block count and size.
            if (exported == image)
            {
                _logger.Debug("Volume image {0} is already on the target: no block to export", image.DisplayName);
                IBitmap allocated = mount.GetAllocatedBlocks();
                return new Bitmap(allocated.Count, allocated.BlockSize);
            }

            _logger.Debug("Volume image {0}: exporting the blocks changed since {1}", image.DisplayName, exported.DisplayName);
            // The exported image is an older image of the same chain, so only the difference
            // between it and the current image is taken.
            return image.GetChangedBlocksSince(exported, true);
        }

        private static IVolumeImage FindInChain(IVolumeImage image, string volumeImageId)
        {
            // The walk runs from the current image back through PreviousImage until null. An id
            // from another chain, or from a newer image, is not found, so null results and the
            // whole volume is exported.
            for (IVolumeImage current = image; current != null; current = current.PreviousImage)
            {
                if (current.Id == volumeImageId)
                {
                    return current;
                }
            }

            return null;
        }

        private static IBitmap SelectDiskSectors(IDiskMetadata disk)
        {
            // A sector size of 0 is taken as 512, which avoids dividing by zero. For example,
            // capacity 1048576 with 512-byte sectors gives a 2048-sector bitmap. A capacity that
            // isn't a multiple of the sector size drops the partial last sector.
            ulong bytesPerSector = disk.BytesPerSector == 0 ? 512 : disk.BytesPerSector;
            var sectors = new Bitmap(disk.Capacity / bytesPerSector, (uint)bytesPerSector);
            foreach (var range in GetDiskMetadataSectors(disk))
            {
                // Ranges are in sectors and are marked exactly as given; they are not clipped to
                // the bitmap's length here.
                sectors.SetRange(range.SectorOffset, range.SectorLength, true);
            }

            return sectors;
        }

        private static IEnumerable<VolumePhysicalDiskMetadataSectorRange> GetDiskMetadataSectors(IDiskMetadata disk)
        {
            // Disks that aren't recovery-point disks, or that lack physical disk info or ranges,
            // yield no metadata sectors. Their sector bitmap then has nothing marked by this loop,
            // and their layout string ends in an empty field.
            var recoveryPointDisk = disk as IRecoveryPointDiskMetadata;
            if (recoveryPointDisk == null || recoveryPointDisk.PhysicalDiskInfo == null || recoveryPointDisk.PhysicalDiskInfo.DiskMetadataSectors == null)
            {
                return Enumerable.Empty<VolumePhysicalDiskMetadataSectorRange>();
            }

            return recoveryPointDisk.PhysicalDiskInfo.DiskMetadataSectors;
        }

        /// <summary>
        /// Volumes and disks are told apart as the exporter does: by the metadata object itself.
        /// </summary>
        private sealed class SameObject<T> : IEqualityComparer<T>
            where T : class
        {
            /// <summary>
            /// A single shared stateless instance serves each map of one element type.
            /// </summary>
            public static readonly SameObject<T> Comparer = new SameObject<T>();

            public bool Equals(T x, T y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(T obj)
            {
                // RuntimeHelpers.GetHashCode ignores any GetHashCode override, so hashing agrees
                // with ReferenceEquals even for metadata types that define value equality.
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
