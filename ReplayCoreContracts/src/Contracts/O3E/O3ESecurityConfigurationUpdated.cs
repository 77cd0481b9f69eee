using System.Runtime.Serialization;

namespace Replay.Core.Contracts.O3E
{
    /// <summary>
    /// A changed security configuration: Passphrase is the new one, StoredPassphrase the one the
    /// repository is protected with now.
    /// </summary>
    [DataContract]
    public class O3ESecurityConfigurationUpdated : O3ESecurityConfiguration
    {
        [DataMember]
        public string StoredPassphrase { get; set; }
    }
}
