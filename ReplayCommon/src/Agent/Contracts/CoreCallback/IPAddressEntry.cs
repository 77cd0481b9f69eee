/*
 * Wraps one IP address, kept as text, as a data contract element of IPAddressEntryCollection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.CoreCallback
{
    [DataContract(Name = "ipAddressEntry", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class IPAddressEntry
    {
        [DataMember(Name = "ipAddress")]
        public string IPAddress { get; set; }
    }
}
