/*
 * Whether application support is enabled for a machine, together with an optional server error
 * describing a failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "applicationSupportStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ApplicationSupportStatus
    {
        [DataMember(Name = "isEnabled", Order = 1)]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Null unless an error is recorded; nothing here keeps it in step with IsEnabled, so
        /// readers check both members.
        /// </summary>
        [DataMember(Name = "errorDetails", Order = 2)]
        public ServerError ErrorDetails { get; set; }
    }
}
