/*
 * The members that IRemoteMasterCore and IRemoteSlaveCore share: an id, version and display name,
 * an Initialize call, writing the configuration, a ConfigurationChanged event, and disposal
 * through IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Replication;

namespace Replay.Core.Implementation
{
    public interface IRemoteCore : IDisposable
    {
        event EventHandler ConfigurationChanged;
        Guid Id { get; }
        Version Version { get; }
        string DisplayName { get; }
        void Initialize();
        void WriteConfiguration();

    }
}
