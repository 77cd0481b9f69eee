using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication.Cloud;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.Replication.Cloud
{
    public interface ICloudReplicationService : IService
    {
        /// <summary>
        /// Starts a cloud replication job for each machine of the request.
        /// </summary>
        void ForceReplication(ForceCloudReplicationRequest request);
    }
}
