/*
 * A serializable configuration of a DVM repository. The constructor and the OnDeserializing
 * callback set the same defaults: an empty file list, a new cache configuration and a five-minute
 * location-check interval. An object therefore has them whether it is built in code or read from
 * stored data that lacks those members.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The stored configuration of a DVM repository.
    /// </summary>
    [DataContract]
    public class RepositoryConfiguration
    {
        public RepositoryConfiguration()
        {
            // Never null after construction, so callers can add file configurations directly.
            FileConfigurations = new Collection<RepositoryFileConfiguration>();
            FileSystemCacheConfiguration = new FileSystemCacheConfiguration();
            // Must match the value in OnDeserializing, so new and loaded configurations get the
            // same default.
            VerifyRepositoryLocationsInterval = TimeSpan.FromMinutes(5);
        }

        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Device id of the repository's dedupe volume.
        /// </summary>
        [DataMember]
        public byte VolumeId { get; set; }

        [DataMember]
        public RepositorySpecification Specification { get; set; }

        [DataMember]
        public Collection<RepositoryFileConfiguration> FileConfigurations { get; set; }

        [DataMember]
        public ulong RootRpfsFileId { get; set; }

        [DataMember]
        public RepositoryCheckState RepositoryCheckState { get; set; }

        [DataMember]
        public bool IsFrozen { get; set; }

        [DataMember]
        public FileSystemCacheConfiguration FileSystemCacheConfiguration { get; set; }

        /// <summary>
        /// How long a check of a network repository's locations stays valid.
        /// </summary>
        [DataMember]
        public TimeSpan VerifyRepositoryLocationsInterval { get; set; }

        /// <summary>
        /// DataContractSerializer runs no constructor. Without this callback, stored data missing
        /// these members would come back with a null collection, a null cache configuration and a
        /// zero interval.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            FileConfigurations = new Collection<RepositoryFileConfiguration>();
            FileSystemCacheConfiguration = new FileSystemCacheConfiguration();
            VerifyRepositoryLocationsInterval = TimeSpan.FromMinutes(5);
        }
    }
}
