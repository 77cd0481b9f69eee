/*
 * Names where a repository's plain and encrypted content live as two "group/device" strings and
 * derives the group and device names from the plain one. The constructor fills both through
 * O3EPath.Combine; the getters split Default again on every call and never consult Encrypted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    [DataContract]
    public class O3ERepositoryPath
    {
        // Storage group and device of the plain and of the encrypted content, each "group/device".
        public O3ERepositoryPath()
        {
            // Combine gives "Replay/Data" here and "Replay/EncryptedData" below, with no leading
            // '/' since the first part has none.
            Default = O3EPath.Combine(DefaultStorageGroup, DefaultDevice);
            Encrypted = O3EPath.Combine(DefaultStorageGroup, DefaultEncryptedDevice);
        }
        public const string DefaultStorageGroup = "Replay";
        public const string DefaultDevice = "Data";
        public const string DefaultEncryptedDevice = "EncryptedData";
        [DataMember]
        public string Default { get; set; }

        [DataMember]
        public string Encrypted { get; set; }

        // The storage group is the first segment of the default path, the device the last.
        public string StorageGroupName
        {
            // First segment of Default; for "Replay/Sub/Data" that is "Replay" and "Sub" is
            // ignored. A null or separator-only Default splits to nothing and First() then throws
            // InvalidOperationException, which a deserialized instance missing Default would hit.
            get { return O3EPath.Split(Default).First(); }
        }

        public string DeviceName
        {
            // Last segment, so a one-segment Default such as "Data" gives the same name here and
            // for the group.
            get { return O3EPath.Split(Default).Last(); }
        }
    }
}
