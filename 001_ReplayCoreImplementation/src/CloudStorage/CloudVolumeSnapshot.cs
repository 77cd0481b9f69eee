/*
 * Presents one cloud-stored volume image as a snapshot. Identity, sizes and lineage come from the
 * VolumeImageDto, while bitmaps, mounts and the writable check go to the storage service through a
 * client made fresh per call, keyed by the snapshot file name and the writable companion name the
 * client derives from it. Custom metadata lives remotely as one binary-serialized dictionary, and
 * each read or write fetches the whole record, changes it and sends it back under a per-instance
 * lock. Mounting needs SetEncryptionKeyPassphrase called first whenever the image carries an
 * encryption secret key id, and most structural and lifecycle operations throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cloud.Common.Communication.Wcf;
using Cloud.DRaaS.Common.Contracts.Metadata;
using Cloud.DRaaS.Common.Contracts.RecoveryPoints;
using Cloud.DRaaS.Common.StorageService.Client;
using Cloud.DRaaS.Common.StorageService.Common;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.FileAbstraction;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.CloudStorage;


namespace Replay.Core.Implementation.CloudStorage
{
    internal sealed class CloudVolumeSnapshot : ICloudVolumeSnapshot
    {
        /// <summary>
        /// Serializes the fetch-modify-send cycles of custom metadata within this instance, so two
        /// writers here cannot each read the old record and drop the other's keys; it does not
        /// coordinate with other instances for the same volume.
        /// </summary>
        private readonly object _customMetadataLock;
        private readonly IStorageServiceClientFactory _storageServiceClientFactory;
        private readonly ICloudChannelFactory<ICustomMetadataService> _customMetadataServiceFactory;
        private readonly VolumeImageDto _volumeImageDto;
        private readonly ICloudRecoveryPoint _cloudRecoveryPoint;
        /// <summary>
        /// Null until SetEncryptionKeyPassphrase is called; LookupEncryptionKeyPassphrase rejects a
        /// null or empty value only when the image has an encryption secret key id.
        /// </summary>
        private string _encryptionKeyPassphrase;

        public CloudVolumeSnapshot(ICloudRecoveryPoint cloudRecoveryPoint, VolumeImageDto volumeImageDto, IStorageServiceClientFactory storageServiceClientFactory, ICloudChannelFactory<ICustomMetadataService> customMetadataServiceFactory)
        {
            _volumeImageDto = volumeImageDto;
            _cloudRecoveryPoint = cloudRecoveryPoint;
            _storageServiceClientFactory = storageServiceClientFactory;
            _customMetadataServiceFactory = customMetadataServiceFactory;
            _customMetadataLock = new object();
        }

        public ulong Number => _volumeImageDto.EpochNumber;

        public Guid RepositoryId => _cloudRecoveryPoint.RepositoryId;

        /// <summary>
        /// Plain settable values not taken from the DTO; they stay 0 until a caller assigns them.
        /// </summary>
        public ulong IndividualSize { get; set; }

        public ulong IndividualSizePlusIndividualWritableSize { get; set; }

        public ulong Capacity { get; set; }

        public bool IsCompressed => true;

        public bool IsDeduplicated => true;

        public string EncryptionKeyId => _volumeImageDto.EncryptionKeyId;

        public DateTime UtcModifiedTimestamp => _volumeImageDto.UtcModifiedTimestamp;

        public RepositoryType StorageType => RepositoryType.Cloud;

        public ImplementationDependentVolumeSnapshotStatus Status
        {
            get
            {
                // A previous epoch of 0 means no parent, so the image is a full snapshot; e.g.
                // PreviousEpochNumber 5 makes it a forward incremental whose ParentNumber is 5.
                ImplementationDependentVolumeSnapshotStatus status = _volumeImageDto.PreviousEpochNumber == 0
                                      ? ImplementationDependentVolumeSnapshotStatus.CreatedFullSnapshot
                                      : ImplementationDependentVolumeSnapshotStatus.CreatedForwardIncremental;

                return status;
            }
        }

        public IEnumerable<IImplementationDependentVolumeSnapshot> ChildSnapshots { get; set; }

        public IImplementationDependentVolumeSnapshot ParentSnapshot { get; set; }

        public ulong ParentNumber => _volumeImageDto.PreviousEpochNumber;

        public string VolumeImageId => _volumeImageDto.VolumeImageId;

        public ulong TotalSize => _volumeImageDto.Size;

        /// <summary>
        /// Each read makes a storage client and asks the service whether the writable companion
        /// file exists, so it costs a remote call every time.
        /// </summary>
        public bool HasWritable
        {
            get
            {
                IStorageServiceClient client = _storageServiceClientFactory.Create();
                string writableFileName = client.GetWritableFileName(_volumeImageDto.SnapshotFileName);
                return client.FileExist(writableFileName);
            }
        }

        /// <summary>
        /// Merges the given entries into the stored dictionary via AddRange and sends the whole
        /// record back; a null argument returns without contacting the service.
        /// </summary>
        public void WriteCustomMetadata(CustomMetadataDictionary customMetadataDictionary)
        {
            if (customMetadataDictionary == null)
            {
                return;
            }

            lock (_customMetadataLock)
            {
                // Fetched inside the lock so the merge starts from the latest stored state this
                // instance can see.
                VolumeCustomMetadata currentVolumeCustomMetadata = ReadAllCustomMetadata();

                // No stored blob yet, so the incoming dictionary becomes the whole metadata.
                if (currentVolumeCustomMetadata.CustomMetadata == null)
                {
                    currentVolumeCustomMetadata.CustomMetadata = BinarySerializer.Serialize(customMetadataDictionary);
                }
                else
                {
                    var deserializedCustomMetadata = BinarySerializer.Deserialize<CustomMetadataDictionary>(currentVolumeCustomMetadata.CustomMetadata);
                    deserializedCustomMetadata.AddRange(customMetadataDictionary);
                    currentVolumeCustomMetadata.CustomMetadata = BinarySerializer.Serialize(deserializedCustomMetadata);
                }

                ICustomMetadataService channel = _customMetadataServiceFactory.CreateChannel();
                channel.CreateCustomMetadata(CustomMetadataStreamComposer.ComposeCustomMetadataStream(currentVolumeCustomMetadata));
            }
        }

        public VolumeImageHeader ReadHeader()
        {
            // Only the names come from the DTO; hidden, obsolete and pinned are always reported
            // false.
            return new VolumeImageHeader
            {
                DisplayName = _volumeImageDto.DisplayName,
                IsHidden = false,
                IsObsolete = false,
                IsPinned = false,
                Name = new VolumeName(_volumeImageDto.GuidName, _volumeImageDto.DisplayName)
            };
        }

        public void WriteHeader(VolumeImageHeader header)
        {
            throw new NotSupportedException();
        }

        public IImplementationDependentVolumeSnapshotBuilder CreateIncremental(VolumeSnapshotBuilderParameters parameters)
        {
            throw new NotSupportedException();
        }

        public IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateIncrementalDirectToTarget(VolumeImageBuilderParametersDirectToTarget parameters)
        {
            throw new NotSupportedException();
        }

        public IImplementationDependentReadOnlyRawMount MountReadOnlyRaw()
        {
            throw new NotSupportedException();
        }

        public IImplementationDependentReadOnlyFullRawMount MountReadOnlyFullRaw()
        {
            throw new NotSupportedException();
        }

        public IImplementationDependentReadOnlyMount MountReadOnly(bool includePreviousWrites, MountFlags? mountFlags = null)
        {
            // Looked up first so an encrypted image without a passphrase fails before any storage
            // call is made.
            string encryptionKeyPassphrase = LookupEncryptionKeyPassphrase();

            if (includePreviousWrites)
            {
                // The client serves only the existence check and is disposed before returning; the
                // mounts receive the factory rather than this client.
                using (IStorageServiceClient client = _storageServiceClientFactory.Create())
                {
                    string writableFileName = client.GetWritableFileName(_volumeImageDto.SnapshotFileName);

                    // Earlier writes exist in a writable file, so the mount uses the same writable
                    // mount type MountWritable uses, but with its last argument false rather than
                    // true.
                    if (client.FileExist(writableFileName))
                    {
                        return new CloudBasedWritableMount(_volumeImageDto.SnapshotFileName, _storageServiceClientFactory,
                            _volumeImageDto.EncryptionSecretKeyId, encryptionKeyPassphrase, false);
                    }

                    return new CloudBasedReadOnlyMount(_volumeImageDto.SnapshotFileName, _volumeImageDto.EncryptionSecretKeyId, encryptionKeyPassphrase, _storageServiceClientFactory);
                }
            }

            // Without previous writes the writable file is not consulted and the mount covers the
            // snapshot file alone.
            return new CloudBasedReadOnlyMount(_volumeImageDto.SnapshotFileName, _volumeImageDto.EncryptionSecretKeyId, encryptionKeyPassphrase, _storageServiceClientFactory);
        }

        public IImplementationDependentWritableMount MountWritable(MountFlags? mountFlags = null)
        {
            string encryptionKeyPassphrase = LookupEncryptionKeyPassphrase();
            return new CloudBasedWritableMount(_volumeImageDto.SnapshotFileName, _storageServiceClientFactory,_volumeImageDto.EncryptionSecretKeyId, encryptionKeyPassphrase, true);
        }

        public IBitmap GetChangedBlocksSince(IImplementationDependentVolumeSnapshot olderSnapshot, bool includePreviousWrites)
        {
            throw new NotSupportedException("This method should not be called directly on snapshot. Use cloud volume image method instead.");
        }

        public IBitmap GetCumulativeBitmap()
        {
            // The cumulative bitmap is whatever the storage service computes for the snapshot
            // file; nothing is combined locally.
            IStorageServiceClient client = _storageServiceClientFactory.Create();
            var cumulativeBitmap = client.GetFileCumulativeBitmap(_volumeImageDto.SnapshotFileName);
            return cumulativeBitmap;
        }

        public IBitmap GetIndividualBitmap(bool includePreviousWrites)
        {
            // Starts from the snapshot file's own bitmap and, when includePreviousWrites is set
            // and a writable file exists, merges that file's bitmap into it in place; otherwise
            // only the snapshot's bitmap is returned.
            IStorageServiceClient client = _storageServiceClientFactory.Create();
            var individualBitmap = client.GetFileIndividualBitmap(_volumeImageDto.SnapshotFileName);

            if (includePreviousWrites)
            {
                string writableFileName = client.GetWritableFileName(_volumeImageDto.SnapshotFileName);

                if (client.FileExist(writableFileName))
                {
                    individualBitmap.Merge(client.GetFileIndividualBitmap(writableFileName));
                }
            }

            return individualBitmap;
        }

        /// <summary>
        /// Returns null, not an empty bitmap, when no writable file exists, so callers must test
        /// for null.
        /// </summary>
        public IBitmap GetWritableBitmap()
        {
            IStorageServiceClient client = _storageServiceClientFactory.Create();
            string writableFileName = client.GetWritableFileName(_volumeImageDto.SnapshotFileName);

            IBitmap writableBitmap = null;
            if (client.FileExist(writableFileName))
            {
                writableBitmap = client.GetFileIndividualBitmap(writableFileName);
            }

            return writableBitmap;
        }

        public void Delete(System.Threading.CancellationToken cancellationToken, bool ignoreExceptions = false)
        {
            throw new NotSupportedException();
        }

        public void SetParent(IImplementationDependentVolumeSnapshot parent, bool allowChangeSpecification = true)
        {
            throw new NotSupportedException();
        }

        public void AddChildSnapshot(IImplementationDependentVolumeSnapshot child)
        {
            throw new NotSupportedException();
        }

        public void DeleteChildSnapshot(IImplementationDependentVolumeSnapshot child)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Accepts the call and changes nothing; unlike most other mutators here it does not throw.
        /// </summary>
        public void MarkHolistic()
        {
        }

        public void MarkCommitted()
        {
            throw new NotSupportedException();
        }

        public void MarkUncommitted()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Both writable-header calls are accepted and ignored, with no remote state changed.
        /// </summary>
        public void TryInitializeWritable(VolumeImageHeaderLight volumeImageHeader)
        {
        }

        public void UpdateWritable(VolumeImageHeader volumeImageHeader)
        {
        }

        /// <summary>
        /// A missing key or a dictionary that deserializes to null yields default(T), e.g. 0 for
        /// int or null for string, instead of an exception.
        /// </summary>
        public T ReadCustomMetadata<T>(string name)
        {
            lock (_customMetadataLock)
            {
                VolumeCustomMetadata currentVolumeCustomMetadata = ReadAllCustomMetadata();

                var deserializedCustomMetadata = BinarySerializer.Deserialize<CustomMetadataDictionary>(currentVolumeCustomMetadata.CustomMetadata);
                return deserializedCustomMetadata != null && deserializedCustomMetadata.ContainsKey(name)
                           ? deserializedCustomMetadata.GetValue<T>(name)
                           : default(T);
            }
        }

        public void WriteCustomMetadata<T>(string name, T value)
        {
            lock (_customMetadataLock)
            {
                VolumeCustomMetadata currentVolumeCustomMetadata = ReadAllCustomMetadata();

                // A missing blob starts an empty dictionary, so the first write for a volume
                // creates the record's contents.
                var deserializedCustomMetadata = currentVolumeCustomMetadata.CustomMetadata == null
                                           ? new CustomMetadataDictionary()
                                           : BinarySerializer.Deserialize<CustomMetadataDictionary>(currentVolumeCustomMetadata.CustomMetadata);

                // Upsert: an existing key is overwritten and a new one added, so repeated writes
                // of the same name keep a single entry.
                if (deserializedCustomMetadata.ContainsKey(name))
                {
                    deserializedCustomMetadata[name] = value;
                }
                else
                {
                    deserializedCustomMetadata.Add(name, value);
                }

                currentVolumeCustomMetadata.CustomMetadata = BinarySerializer.Serialize(deserializedCustomMetadata);

                // The full dictionary is sent, not just the changed key, so every other stored key
                // is carried along unchanged.
                ICustomMetadataService channel = _customMetadataServiceFactory.CreateChannel();
                channel.CreateCustomMetadata(CustomMetadataStreamComposer.ComposeCustomMetadataStream(currentVolumeCustomMetadata));
            }
        }

        /// <summary>
        /// Keys come from a freshly deserialized copy, so the returned sequence is detached from
        /// later writes; it is empty when nothing has been stored.
        /// </summary>
        public IEnumerable<string> ReadCustomMetadataKeys()
        {
            lock (_customMetadataLock)
            {
                VolumeCustomMetadata currentVolumeCustomMetadata = ReadAllCustomMetadata();

                if (currentVolumeCustomMetadata.CustomMetadata != null)
                {
                    IEnumerable<string> keys = BinarySerializer.Deserialize<CustomMetadataDictionary>(currentVolumeCustomMetadata.CustomMetadata).Keys;
                    return keys;
                }

                return Enumerable.Empty<string>();
            }
        }

        public IVolumeImageHeaderHolder CreateVolumeImageHeaderHolder()
        {
            throw new NotSupportedException();
        }

        public void UpdateIndexFile(ulong newIndexFile)
        {
            throw new NotSupportedException("This functionality is for DVM-based repositories. Sorry.");
        }

        /// <summary>
        /// Stored as given with no validation; an empty value is only rejected later, when a mount
        /// is requested for an encrypted image.
        /// </summary>
        public void SetEncryptionKeyPassphrase(string passphrase)
        {
            _encryptionKeyPassphrase = passphrase;
        }

        /// <summary>
        /// Holds nothing open: every call makes its own storage client or channel.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Records are addressed by the DTO's DriverVolumeId as container and CustomMetadataId as
        /// entry, through a new channel on each call.
        /// </summary>
        private VolumeCustomMetadata ReadAllCustomMetadata()
        {
            ICustomMetadataService channel = _customMetadataServiceFactory.CreateChannel();
            var currentVolumeCustomMetadata = channel.GetCustomMetadataById(new MetadataId()
                {
                    ContainerId = _volumeImageDto.DriverVolumeId,
                    EntryId = _volumeImageDto.CustomMetadataId
                });

            return currentVolumeCustomMetadata;
        }

        /// <summary>
        /// Throws only when the image names an encryption secret key and no passphrase is set; for
        /// an unencrypted image it returns whatever is set, possibly null, and the mounts receive
        /// that.
        /// </summary>
        private string LookupEncryptionKeyPassphrase()
        {
            if (!string.IsNullOrEmpty(_volumeImageDto.EncryptionSecretKeyId)
                && string.IsNullOrEmpty(_encryptionKeyPassphrase))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Load encryption key failed, passphrase is null or empty."));
            }

            return _encryptionKeyPassphrase;
        }
    }
}
