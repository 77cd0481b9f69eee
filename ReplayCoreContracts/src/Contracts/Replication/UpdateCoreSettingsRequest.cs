/*
 * A request body carrying one Uri, serialized by data contract under the element name uri.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "updateCoreSettingsRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UpdateCoreSettingsRequest
    {

        [DataMember(Name = "uri")]
        public Uri Uri { get; set; }
    }
}
