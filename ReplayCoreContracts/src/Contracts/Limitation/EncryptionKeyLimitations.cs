using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// How many encryption keys an edition may have.
    /// </summary>
    [DataContract(Name = "encryptionKeyLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EncryptionKeyLimitations
    {
        /// <summary>
        /// Whether the edition limits this at all.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "numberOfAllowedEncryptionKeys")]
        public uint NumberOfAllowedEncryptionKeys { get; set; }

        public bool IsEnabled()
        {
            return Enabled;
        }
    }
}
