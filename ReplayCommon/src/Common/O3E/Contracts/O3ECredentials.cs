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
    public class O3ECredentials
    {
        [DataMember]
        public string Host { get; set; }

        [DataMember]
        public int OstPort { get; set; }

        [DataMember]
        public string User { get; set; }

        [DataMember]
        public string Password { get; set; }
        /// <summary>The user a freshly installed storage server knows.</summary>
        public const string DefaultUserName = "backup_user";
        /// <summary>The password a freshly installed storage server gives <see cref="DefaultUserName"/> (a stand-in the installer sets).</summary>
        public const string DefaultPassword = "<O3E_DEFAULT_PASSWORD>";
        /// <summary>
        /// What a freshly installed storage server on the host accepts: <see cref="DefaultUserName"/> with
        /// <see cref="DefaultPassword"/>, and OST port 0 (the default port).
        /// </summary>
        public static O3ECredentials DefaultCredentials(string host)
        {
            return new O3ECredentials { Host = host, User = DefaultUserName, Password = DefaultPassword, OstPort = 0 };
        }
    }
}
