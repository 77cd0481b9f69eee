/*
 * Holds the settings of one deployed storage server as a data contract: its identity and host
 * names, the OST port, two sets of user credentials, the operating system and its port, the
 * version, the client library settings, the repository paths and five uint limits. The
 * O3ECredentials property packs the host name, OST port, O3E user name and password into the
 * credentials type that sessions take. The admin user name and password are not part of it and
 * stay only on this object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Phantom.Contracts
{
    /// <summary>
    /// Only members marked DataMember are serialized, and they are written in ascending Order.
    /// Renumbering or reordering them changes the serialized layout that stored or sent copies
    /// depend on.
    /// </summary>
    [DataContract]
    public class O3EServerConfiguration
    {
        [DataMember(Order = 1)]
        public Guid ServerId { get; set; }

        [DataMember(Order = 2)]
        public string HostName { get; set; }

        [DataMember(Order = 3)]
        public string MachineHostName { get; set; }

        [DataMember(Order = 4)]
        public int OstPort { get; set; }

        [DataMember(Order = 5)]
        public string O3EUserName { get; set; }

        [DataMember(Order = 6)]
        public string O3EPassword { get; set; }

        [DataMember(Order = 7)]
        public string AdminUserName { get; set; }

        [DataMember(Order = 8)]
        public string AdminPassword { get; set; }

        /// <summary>
        /// Left unset, this is OSType.Unknown, the enum's zero member.
        /// </summary>
        [DataMember(Order = 9)]
        public OSType OperationSystem { get; set; }

        [DataMember(Order = 10)]
        public uint OSPort { get; set; }

        [DataMember(Order = 11)]
        public string ServerVersion { get; set; }

        /// <summary>
        /// Both nested contracts stay null unless assigned; nothing in this class creates them.
        /// </summary>
        [DataMember(Order = 12)]
        public O3ELibraryConfiguration LibraryConfiguration { get; set; }

        [DataMember(Order = 13)]
        public O3ERepositoryPathInfo RepositoryPathInfo { get; set; }

        /// <summary>
        /// The five limits are unsigned, so no negative value can be stored, and each is 0 until
        /// set.
        /// </summary>
        [DataMember(Order = 14)]
        public uint ValueOfMaxClients { get; set; }

        [DataMember(Order = 15)]
        public uint ValueOfMaxConnections { get; set; }

        [DataMember(Order = 16)]
        public uint ValueOfMaxInputOutputThreads { get; set; }

        [DataMember(Order = 17)]
        public uint ValueOfMaxOpenImages { get; set; }

        [DataMember(Order = 18)]
        public uint ValueOfMaxReplicationConnections { get; set; }
        /// <summary>Credentials of the O3E user on the server's OST port.</summary>
        [IgnoreDataMember]
        public O3ECredentials O3ECredentials
        {
            // Builds a new O3ECredentials on each read from the current HostName, OstPort,
            // O3EUserName and O3EPassword. Later edits to this configuration show up on the next
            // read, and writes to the returned object do not flow back here.
            get { return new O3ECredentials { Host = HostName, OstPort = OstPort, User = O3EUserName, Password = O3EPassword }; }
        }
    }
}
