using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using WCFClientBase;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;

namespace Replay.Agent.Client
{
    public interface IShadowCopyManagement
    {
    }
}
