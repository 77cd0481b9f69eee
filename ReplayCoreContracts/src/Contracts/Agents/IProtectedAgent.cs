using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Transfer;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Agents
{
    public interface IProtectedAgent : IAgent
    {
        void VerifyConnect(CancellationToken cancellationToken);
        bool IsReachable();
        Exception GetLastAgentConnectionError();
        void DisableAllVolumesLogging(CancellationToken cancellationToken);
        void ProcessMetadataCacheUpdate(CancellationToken cancellationToken);
        void DissociateFromHypervisor();
        void WriteMetadataCredentials(MetadataCredentials metadataCredentials);
        MetadataCredentials ReadMetadataCredentials();
    }
}
