/*
 * Wraps a volume image described by a cloud VolumeImageDto so it can be used as an ordinary
 * VolumeImageInternal, with a CloudVolumeSnapshot as the underlying snapshot. Most properties are
 * read straight from the DTO. Construction makes a remote call to fetch and deserialize the
 * agent's full metadata, which then replaces the metadata in every header read. The previous image
 * in the chain is resolved lazily through a delegate supplied by the factory, keyed by the DTO's
 * PreviousVolumeImageId. Changed-block queries walk that chain backwards from this image,
 * collecting each image's bitmap and merging them oldest first.
 */
using Cloud.Common.Communication.Wcf;
using Cloud.DRaaS.Common.Contracts.CloudStorage;
using Cloud.DRaaS.Common.Contracts.Metadata;
using Cloud.DRaaS.Common.Contracts.RecoveryPoints;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Contracts.CloudStorage.ImplementationDependent;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories;
using Replay.Logging;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.CloudStorage
{
    internal sealed class CloudVolumeImage : VolumeImageInternal, ICloudVolumeImage
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly Guid _agentId;
        private readonly VolumeImageDto _volumeImageDto;
        /// <summary>
        /// Resolved on the first read of PreviousImage and then cached; with the default Lazy mode
        /// the delegate runs at most once, and any exception it throws is cached and rethrown on
        /// later reads.
        /// </summary>
        private Lazy<ICloudVolumeImage> _previousImage;
        /// <summary>
        /// Filled once in the constructor and never refreshed afterwards.
        /// </summary>
        private AgentMetadata _fullAgentMetadata;

        /// <summary>
        /// The base class receives a snapshot built from the same recovery point and DTO, the
        /// repository's summary, and an agent association whose display name is just the agent id
        /// as text.
        /// </summary>
        public CloudVolumeImage(Guid agentId, ICloudRecoveryPoint cloudRecoveryPoint, VolumeImageDto volumeImageDto,
            IStorageServiceClientFactory storageServiceClientFactory,
            ICloudChannelFactory<IAgentsMetadataService> agentsMetadataServiceFactory,
            ICloudChannelFactory<ICustomMetadataService> customMetadataServiceFactory,
            IWhiteLabelingService whiteLabelingService, CloudRepository repository, IVolumeImageRepositoryMonitor repositoryMonitor,
            Func<string, ICloudVolumeImage> previousImageResolveFunction)
            : base(new CloudVolumeSnapshot(cloudRecoveryPoint, volumeImageDto, storageServiceClientFactory, customMetadataServiceFactory),
                repository.GetSummaryInfo(), new AgentAssociation { AgentId = agentId, AgentDisplayName = agentId.ToString() },
                whiteLabelingService, repositoryMonitor)
        {
            // _agentId must be set before ReadFullAgentMetadata runs, because that call builds the
            // metadata id from it.
            _agentId = agentId;
            _volumeImageDto = volumeImageDto;
            _previousImage = new Lazy<ICloudVolumeImage>(() => previousImageResolveFunction(volumeImageDto.PreviousVolumeImageId));
            // This is a network call made during construction; if the service call or the
            // deserialization fails, the exception leaves the constructor and no image is created.
            ReadFullAgentMetadata(cloudRecoveryPoint, agentsMetadataServiceFactory);
        }

        /// <summary>
        /// Built fresh from the DTO on every read, so each caller gets its own object.
        /// </summary>
        public override VolumeImageHeaderLight HeaderLight
        {
            get
            {
                return new VolumeImageHeaderLight
                {
                    DisplayName = _volumeImageDto.DisplayName,
                    AgentId = _agentId,
                    Name = new VolumeName(_volumeImageDto.GuidName, _volumeImageDto.DisplayName)
                };
            }
        }
        public override Guid DriverVolumeId { get { return _volumeImageDto.DriverVolumeId; } }
        public override uint EpochNumber { get { return _volumeImageDto.EpochNumber; } }
        public override uint PreviousEpochNumber { get { return _volumeImageDto.PreviousEpochNumber; } }
        public override VolumeName VolumeName { get { return new VolumeName(_volumeImageDto.GuidName, _volumeImageDto.DisplayName); } }
        public override string VolumeDisplayName { get { return _volumeImageDto.DisplayName; } }
        /// <summary>
        /// Values the DTO does not carry are reported as null, an empty collection or
        /// ShadowCopyType.None.
        /// </summary>
        public override string ProtectionGroupName { get { return null; } }
        public override VolumeNameCollection DependentVolumeNames { get { return new VolumeNameCollection(); } }
        public override string HostName { get { return null; } }
        public override DateTime UtcCreatedTimestamp { get { return _volumeImageDto.UtcCreatedTimestamp; } }
        public override bool HasExchangeMetadata { get { return _volumeImageDto.HasExchangeMetadata; } }
        public override bool HasSqlMetadata { get { return _volumeImageDto.HasSqlMetadata; } }
        public override bool HasOracleMetadata { get { return _volumeImageDto.HasOracleMetadata; } }
        public override VolumeImageComponents VolumeImageComponents
        {
            get { return new VolumeImageComponents { VolumeName = new VolumeName(_volumeImageDto.GuidName, _volumeImageDto.DisplayName) }; }
        }
        public override ShadowCopyType ShadowCopyType { get { return ShadowCopyType.None; } }
        public override IVolumeImage PreviousImage { get { return _previousImage.Value; } }
        /// <summary>
        /// True only when volume metadata exists and lists at least one mount point; missing
        /// metadata or a missing mount list counts as not mounted.
        /// </summary>
        public bool Mounted
        {
            get
            {
                return VolumeMetadata != null && VolumeMetadata.MountPoints != null &&
                       VolumeMetadata.MountPoints.Any();
            }
        }

        public string SnapshotFileName { get { return _volumeImageDto.SnapshotFileName; } }

        /// <summary>
        /// Checks if this volume image is the ancestor of the given parameter (the given image is older than this image)
        /// </summary>
        /// <param name="olderVolumeImage">The supplied image.</param>
        /// <returns>True if this is the ancestor of the given image.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if the supplied parameter is null.</exception>
        public override bool IsAncestor(IVolumeImage olderVolumeImage)
        {
            if (olderVolumeImage == null)
            {
                throw new ArgumentNullException("olderVolumeImage");
            }

            // An image counts as its own ancestor and returns without walking the chain; any other
            // image falls back to the base class, which loads previous images one by one.
            if (olderVolumeImage.Equals(this))
            {
                return true;
            }

            Logger.Warn("Going to resolve ancestor using previous volume images. This is heavy operation and it's usage should be reviewed.");
            return base.IsAncestor(olderVolumeImage);
        }

        /// <summary>
        /// Determines which blocks have changed between the given image and this one.
        /// </summary>
        /// <param name="olderVolumeImage">The older image to compare against.</param>
        /// <param name="includePreviousWrites">Specifies whether to include the writes on this image that occurred before the one specified.</param>
        /// <returns>A bitmap containing a 1 for the blocks changed, or a 0 for changes not occurring.</returns>
        public override IBitmap GetChangedBlocksSince(IVolumeImage olderVolumeImage, bool includePreviousWrites)
        {
            // Both checks matter: the loop below treats images as VolumeImageInternal and casts
            // their snapshots to ICloudVolumeSnapshot.
            if (!(olderVolumeImage is VolumeImageInternal) || !(olderVolumeImage is ICloudVolumeImage))
                throw new InvalidOperationException("Trying to get changed blocks between different image types. Don't do like that any more.");

            var bitmaps = new System.Collections.Generic.List<IBitmap>();

            Logger.Warn("Going to get changed blocks using previous volume images. This is heavy operation and it's usage should be reviewed.");
            // Example with chain C (this) -> B -> A and olderVolumeImage A: the loop adds C's
            // bitmap and steps to B, then adds B's bitmap and steps to A. It stops there because
            // the while condition sees A's id, so A's own bitmap is never added and the list is
            // [C, B].
            VolumeImageInternal image = this;
            do
            {
                // Because the while condition exits before visiting an image that matches
                // olderVolumeImage, this branch is reached only on the first pass, when
                // olderVolumeImage is this image; only then is the writable bitmap used.
                if (image.Id == olderVolumeImage.Id)
                {
                    if (includePreviousWrites)
                    {
                        var imageAsWritableType = image.VolumeSnapshot as ICloudVolumeSnapshot;
                        if (imageAsWritableType == null)
                            throw new InvalidOperationException("Trying to get changed blocks between different image types. Don't do like that any more.");

                        var bitmap = imageAsWritableType.GetWritableBitmap();
                        bitmaps.Add(bitmap);
                    }
                    break;
                }

                // Reaching a base image without meeting olderVolumeImage means the two images
                // belong to different chains.
                if (image.IsBaseImage)
                {
                    throw new InvalidOperationException("Trying to get changed blocks between different chains. Don't do like that any more.");
                }

                var castedVolumeImage = image.VolumeSnapshot as ICloudVolumeSnapshot;
                if (castedVolumeImage == null)
                    throw new InvalidOperationException("Trying to get changed blocks between different image types. Don't do like that any more.");

                var tmpBitmap = castedVolumeImage.GetIndividualBitmap(includePreviousWrites);
                bitmaps.Add(tmpBitmap);
                // If the previous image is missing or is not a VolumeImageInternal, image becomes
                // null and the loop ends with whatever bitmaps were collected.
                image = image.PreviousImage as VolumeImageInternal;
            } while (image != null && image.Id != olderVolumeImage.Id);

            if (bitmaps.Count > 1)
            {
                // Reversing puts the oldest collected bitmap first, so in the example the result
                // is B merged with C. Merge changes that first bitmap in place, and the same
                // object is returned.
                bitmaps.Reverse();
                var resultBitmap = bitmaps.Aggregate((x, y) =>
                {
                    // A null first bitmap is replaced by the next one instead of being merged
                    // into.
                    if (x == null)
                    {
                        return y;
                    }
                    else
                    {
                        x.Merge(y);
                        return x;
                    }
                });

                return resultBitmap;
            }
            else if (bitmaps.Count == 1)
            {
                // A single bitmap is either this image's writable bitmap, or this image's
                // individual bitmap when olderVolumeImage is its direct predecessor.
                return bitmaps.Single();
            }
            else
            {
                // The list is empty only when olderVolumeImage is this image and
                // includePreviousWrites is false. The result is then an empty sparse bitmap with
                // the same count and block size as this image's own bitmap.
                var castedVolumeImage = VolumeSnapshot as ICloudVolumeSnapshot;
                if (castedVolumeImage == null)
                    throw new InvalidOperationException("Trying to get changed blocks between different image types. Don't do like that any more.");

                var resultBitmap = castedVolumeImage.GetIndividualBitmap(false);
                return new SparseBitmap(resultBitmap.Count, resultBitmap.BlockSize);
            }
        }

        /// <summary>
        /// The base header is kept, but its Metadata is swapped for the agent metadata fetched at
        /// construction.
        /// </summary>
        protected override VolumeImageHeader ReadHeaderInternal()
        {
            var header = base.ReadHeaderInternal();

            header.Metadata = _fullAgentMetadata;

            return header;
        }

        /// <summary>
        /// The metadata entry is addressed with the agent id as container and the recovery point's
        /// AgentMetadataId as entry; the stream is disposed once the object has been read from it.
        /// </summary>
        private void ReadFullAgentMetadata(ICloudRecoveryPoint cloudRecoveryPoint, ICloudChannelFactory<IAgentsMetadataService> agentMetadataServiceFactory)
        {
            IAgentsMetadataService agentsMetadataService = agentMetadataServiceFactory.CreateChannel();
            MetadataId agentMetadataId = new MetadataId
            {
                ContainerId = _agentId,
                EntryId = cloudRecoveryPoint.AgentMetadataId
            };

            using (Stream metadataStream = agentsMetadataService.GetAgentMetadataByIdStreamed(agentMetadataId))
            {
                var ser = new DataContractSerializer(typeof(AgentMetadata));
            
                _fullAgentMetadata = (AgentMetadata)ser.ReadObject(metadataStream);
            }
        }
    }
}
