/*
 * Declares how a client picks the credentials it sends with its calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Net;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace WCFClientBase
{
    public interface IClientAuthentication
    {
        /// <summary>
        /// UnreachableCoreClient implements this by setting its Credentials back to null.
        /// </summary>
        void UseDefaultCredentials();
        /// <summary>
        /// UnreachableCoreClient stores the given credentials as they are, null included.
        /// </summary>
        void UseSpecificCredentials(NetworkCredential credentials);
    }
}
