/*
 * Agent metadata for a virtual machine guest, adding only a status of application support to the
 * inherited agent metadata. The constructor gives each new object a status that can be updated in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "agentMetadataVirtualMachine", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentMetadataVirtualMachine : AgentMetadata
    {
        public AgentMetadataVirtualMachine()
        {
            // The guest's application support is updated in place (enabled, or its error recorded).
            ApplicationSupportStatus = new ApplicationSupportStatus();
        }

        /// <summary>
        /// The data contract serializer does not run the constructor when it deserializes, so this
        /// is null if the payload lacks the member.
        /// </summary>
        [DataMember(Name = "applicationSupportStatus", Order = 1)]
        public ApplicationSupportStatus ApplicationSupportStatus { get; set; }
    }
}
