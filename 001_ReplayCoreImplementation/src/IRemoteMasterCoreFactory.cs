/*
 * Creates an IRemoteMasterCore either from a client certificate thumbprint alone or from a stored
 * RemoteMasterCoreConfiguration, the type the created core exposes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Replication;

namespace Replay.Core.Implementation
{
    public interface IRemoteMasterCoreFactory
    {
        IRemoteMasterCore Create(string certificateThumbprint);
        IRemoteMasterCore Create(RemoteMasterCoreConfiguration remoteMasterCoreConfiguration);

    }
}
