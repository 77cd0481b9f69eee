/*
 * Settings for cloud communication as a data contract: an on/off switch and two timeouts, one for
 * sending events and one for sending metadata.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.CloudCommunication
{
    [Serializable]
    [DataContract(Name = "cloudCommunicationConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudCommunicationConfiguration
    {
        [DataMember(Name = "isCloudCommunicationEnabled")]
        public bool IsCloudCommunicationEnabled { get; set; }

        /// <summary>
        /// Both timeouts are plain ints with no unit or range kept by the type; a default instance
        /// has them at 0 and the switch off.
        /// </summary>
        [DataMember(Name = "eventsSendTimeout")]
        public int EventsSendTimeout { get; set; }

        [DataMember(Name = "metadataSendTimeout")]
        public int MetadataSendTimeout { get; set; }
    }
}
