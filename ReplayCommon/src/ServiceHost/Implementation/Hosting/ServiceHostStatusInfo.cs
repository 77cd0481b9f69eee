/*
 * Status reply; the empty data contract namespace leaves its XML elements unqualified.
 */
using System.Runtime.Serialization;

namespace Replay.ServiceHost.Implementation.Hosting
{
    [DataContract(Namespace = "")]
    public class ServiceHostStatusInfo
    {
        [DataMember]
        public string[] StartedServices { get; set; }

        [DataMember]
        public string[] FailedServices { get; set; }
    }
}
