using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The account of a Hyper-V host; <see cref="PasswordDecrypted"/> is the plain password for the WMI connection.
    /// </summary>
    [DataContract(Name = "hyperVCredential", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVCredential
    {
        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string PasswordDecrypted { get; set; }
    }
}
