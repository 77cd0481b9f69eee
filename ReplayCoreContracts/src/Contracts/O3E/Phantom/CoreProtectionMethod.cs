using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;

namespace Replay.Core.Contracts.O3E.Phantom
{
    [DataContract]
    public enum CoreProtectionMethod
    {
        [EnumMember]
        None,
        [EnumMember]
        Licensing,
        [EnumMember]
        SecurityKey,
        [EnumMember]
        SecurityKeyAndLicensing,
        [EnumMember]
        ProtectedByPassphrase,
        [EnumMember]
        ProtectedByCompanyForRetention,
        [EnumMember]
        ProtectedByCompanyForRetentionAndSecuredByPassphrase
    }
}
