/*
 * Serializable data contract naming an EC2 region and, within it, an availability zone held as a
 * plain string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.EC2;

namespace Replay.Common.Contracts.Virtualization.EC2
{
    [Serializable]
    [DataContract(Name = "eC2BasicLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EC2BasicLocation
    {
        [DataMember(Name = "region")]
        public EC2Region Region { get; set; }

        /// <summary>
        /// Free text; nothing here checks that the zone belongs to Region.
        /// </summary>
        [DataMember(Name = "zone")]
        public string Zone { get; set; }
    }
}
