using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer
{
    [DataContract(Name = "transferEventDetailsInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferEventDetailsInfo : EventDetailsInfo
    {
        [DataMember(Name = "agentIds")]
        public AgentIdsCollection AgentIds { get; set; }

        [DataMember(Name = "volumeNames")]
        public string VolumeNames { get; set; }

        [DataMember(Name = "baseImageSize")]
        public ulong BaseImageSize { get; set; }

        [DataMember(Name = "incrementalImageSize")]
        public ulong IncrementalImageSize { get; set; }

        [DataMember(Name = "requestType")]
        public string RequestType { get; set; }

        [DataMember(Name = "imageType")]
        public string ImageType { get; set; }

        [DataMember(Name = "withLogTruncationLabel")]
        public string WithLogTruncationLabel { get; set; }
    }
}
