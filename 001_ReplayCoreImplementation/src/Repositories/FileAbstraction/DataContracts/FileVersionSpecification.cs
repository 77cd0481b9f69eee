/*
 * Describes one stored version of a file as a serializable data contract. It records parent and
 * child version numbers, timestamps, dedupe, compression and encryption flags, sizes, ids of
 * related recovery point file system files, commit state, custom metadata and merged epoch
 * numbers. Save stamps Modified with the current UTC time and then writes the whole object into
 * the recovery point file system file with the given id, so callers set the other fields before
 * calling it.
 */
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories.FileAbstraction;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    [DataContract(Name = "fileVersion", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class FileVersionSpecification
    {
        /// <summary>
        /// Reserved version numbers at both ends of the UInt64 range, 0 and UInt64.MaxValue, so
        /// ordinary version numbers lie strictly between them.
        /// </summary>
        public const ulong NullVersionNumber = 0;
        public const ulong DisconnectedIncrementalVersionNumber = UInt64.MaxValue;

        /// <summary>
        /// Builds empty collections so a new instance never holds null ones. DataContractSerializer
        /// does not run constructors when it reads, so a stream without these elements can still
        /// leave them null.
        /// </summary>
        public FileVersionSpecification()
        {
            ChildVersionNumbers = new FileVersionNumberCollection();
            MergedEpochNumbers = new MergedEpochsCollection();
            CustomMetadata = new CustomMetadataDictionary();
        }

        /// <summary>
        /// The Name and Order values fix element names and order in the stored form, so changing
        /// them changes what existing files are read as.
        /// </summary>
        [DataMember(Name = "parentVersionNumber", Order = 1)]
        public UInt64 ParentNumber { get; set; }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "Required for serialization")]
        [DataMember(Name = "childVersionNumbers", Order = 2)]
        public FileVersionNumberCollection ChildVersionNumbers { get; set; }

        [DataMember(Name = "created", Order = 3)]
        public DateTimeOffset Created { get; set; }

        [DataMember(Name = "modified", Order = 4)]
        public DateTimeOffset Modified { get; set; }

        [DataMember(Name = "isDeduped", Order = 5)]
        public bool IsDeduped { get; set; }

        [DataMember(Name = "isCompressed", Order = 6)]
        public bool IsCompressed { get; set; }

        [DataMember(Name = "isEncrypted", Order = 7)]
        public bool IsEncrypted { get; set; }

        [DataMember(Name = "encryptionKeyId", Order = 8)]
        public string EncryptionKeyId { get; set; }

        [DataMember(Name = "totalCapacity", Order = 9)]
        public UInt64 TotalCapacity { get; set; }

        [DataMember(Name = "versionSize", Order = 10)]
        public UInt64 VersionSize { get; set; }

        [DataMember(Name = "customMetadataRpfsFileId", Order = 11)]
        public UInt64 CustomMetadataRpfsFileId { get; set; }

        [DataMember(Name = "indexRpfsFileId", Order = 12)]
        public UInt64 IndexRpfsFileId { get; set; }

        [DataMember(Name = "committed", Order = 13)]
        public bool Committed { get; set; }

        [DataMember(Name = "customMetadataModificationDate", Order = 14)]
        public DateTimeOffset CustomMetadataModificationDate { get; set; }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "Required by serialization")]
        [DataMember(Name = "customMetadata", Order = 15)]
        public CustomMetadataDictionary CustomMetadata { get; set; }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "Required for serialization")]
        [DataMember(Name = "mergedEpochNumbers", Order = 16)]
        public MergedEpochsCollection MergedEpochNumbers { get; set; }

        public virtual void Save(IDvmRepositoryInternal repository, UInt64 rpfsFileId)
        {
            // Set before writing so the stored copy carries the save time. The DateTime converts
            // implicitly to a DateTimeOffset with a zero offset.
            Modified = DateTime.UtcNow;
            // The using block disposes the opened file after the write, even if WriteDataContract
            // throws.
            using (var rpfsFile = repository.Volume.RecoveryPointFileSystem.Open(rpfsFileId))
                rpfsFile.WriteDataContract(this);
        }
    }
}
