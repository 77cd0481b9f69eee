using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Snmp
{
    /// <summary>
    /// The SNMP agent of the core: the port and community it answers on, and where alert traps go.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/snmp")]
    public class SnmpConfiguration
    {
        public const int DefaultPort = 161;
        public const int DefaultTrapPort = 162;
        public const string DefaultCommunity = "public";
        public const string DefaultEnterpriseOid = "1.3.6.1.4.1.99999.1";

        public SnmpConfiguration()
        {
            Port = DefaultPort;
            Community = DefaultCommunity;
            TrapCommunity = DefaultCommunity;
            TrapReceiverPort = DefaultTrapPort;
            EnterpriseOid = DefaultEnterpriseOid;
        }

        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public string Community { get; set; }

        [DataMember]
        public string TrapReceiverHost { get; set; }

        [DataMember]
        public int TrapReceiverPort { get; set; }

        [DataMember]
        public string TrapCommunity { get; set; }

        /// <summary>
        /// The object identifier of the traps; the message is sent as its .1 and the level as its .2.
        /// </summary>
        [DataMember]
        public string EnterpriseOid { get; set; }
    }
}
