/*
 * Settings an agent uses to reach an O3E repository: processor and memory figures, storage group
 * and device names, deduplication and locality flags, and credentials.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.O3E.Phantom.Contracts;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "o3EConnectionParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class O3EConnectionParameters
    {
        /// <summary>
        /// The DataMember Name fixes the wire name, so the C# property can be renamed without
        /// breaking peers, but the Name string cannot.
        /// </summary>
        [DataMember(Name = "processorCount")]
        public uint ProcessorCount { get; set; }

        /// <summary>
        /// Held as ulong, so values past uint.MaxValue fit.
        /// </summary>
        [DataMember(Name = "memorySize")]
        public ulong MemorySize { get; set; }

        [DataMember(Name = "storageGroupName")]
        public string StorageGroupName { get; set; }

        [DataMember(Name = "deviceName")]
        public string DeviceName { get; set; }

        [DataMember(Name = "clientSideDeduplication")]
        public bool ClientSideDeduplication { get; set; }

        [DataMember(Name = "isLocalRepository")]
        public bool IsLocalRepository { get; set; }

        /// <summary>
        /// Where the agent connects to the repository's storage server, and as whom.
        /// </summary>
        [DataMember(Name = "credentials")]
        public O3ECredentials Credentials { get; set; }
    }
}
