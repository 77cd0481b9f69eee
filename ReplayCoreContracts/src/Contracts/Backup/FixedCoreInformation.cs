using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Encryption;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "fixedCoreInformation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FixedCoreInformation
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        /// <summary>
        /// The exported encryption keys of the archived images, by key id; an archive keeps each
        /// one in its segment (keys/&lt;id&gt;) so that a Core that imports it can read the images.
        /// </summary>
        [DataMember(Name = "encryptionKeys")]
        public Dictionary<string, SerializedExportedKey> EncryptionKeys { get; set; }
    }
}
