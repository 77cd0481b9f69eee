/*
 * Stores what is needed to reach and log in to a storage server: its id and host, the OST port,
 * two pairs of user names and passwords, its operating system and its version. The DataMember
 * Order values fix the serialized member order, with MachineHostName added last as Order 10. The
 * O3ECredentials property is not serialized and is rebuilt from the host, port and O3E user on
 * every read.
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
using Replay.Common.O3E.Contracts.Diagnostic;
using Replay.Common.O3E.Contracts.DvmCompatibility;
using Replay.Common.O3E.Contracts.O3EFileSystem;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Contracts.Operations.O3E;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Contracts.Storage.Data;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Contracts
{
    [DataContract]
    public class O3EServerConfiguration
    {
        [DataMember(Order = 1)]
        public Guid ServerId { get; set; }

        [DataMember(Order = 2)]
        public string HostName { get; set; }

        [DataMember(Order = 3)]
        public int OstPort { get; set; }

        [DataMember(Order = 4)]
        public string O3EUserName { get; set; }

        [DataMember(Order = 5)]
        public string O3EPassword { get; set; }

        /// <summary>
        /// This is a separate account from the O3E user and is not part of O3ECredentials.
        /// </summary>
        [DataMember(Order = 6)]
        public string AdminUserName { get; set; }

        [DataMember(Order = 7)]
        public string AdminPassword { get; set; }

        /// <summary>
        /// Unknown is the enum's 0 value, so a deserialized configuration without this member reads
        /// as Unknown.
        /// </summary>
        [DataMember(Order = 8)]
        public OperationSystem OperationSystem { get; set; }

        [DataMember(Order = 9)]
        public string ServerVersion { get; set; }
        /// <summary>Credentials of the O3E user on the server's OST port.</summary>
        [IgnoreDataMember]
        public O3ECredentials O3ECredentials
        {
            // Each get returns a new object, so changing it does not change this configuration.
            get { return new O3ECredentials { Host = HostName, OstPort = OstPort, User = O3EUserName, Password = O3EPassword }; }
        }

        // The name the server's host reports for itself (HostName may be an address).
        [DataMember(Order = 10)]
        public string MachineHostName { get; set; }
    }
}
