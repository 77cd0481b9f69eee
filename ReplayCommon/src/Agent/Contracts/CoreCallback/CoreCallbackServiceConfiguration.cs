/*
 * A serializable contract with the settings for calling back a Core: its id, port, address
 * templates, interval and a collection of IP address entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.CoreCallback
{
    [DataContract(Name = "coreCallbackServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CoreCallbackServiceConfiguration
    {
        public CoreCallbackServiceConfiguration()
        {
            // Starts the collection empty rather than null for objects built in code; the data
            // contract serializer runs no constructor, so a deserialized instance can still hold
            // null here.
            IPAddressCollection = new IPAddressEntryCollection();
        }

        [DataMember(Name = "coreId")]
        public string CoreId { get; set; }

        [DataMember(Name = "interval")]
        public int Interval { get; set; }

        [DataMember(Name = "performCallback")]
        public bool PerformCallback { get; set; }

        [DataMember(Name = "port")]
        public uint Port { get; set; }

        [DataMember(Name = "uriTemplate")]
        public string UriTemplate { get; set; }

        [DataMember(Name = "verifyConnectUriTemplate")]
        public string VerifyConnectUriTemplate { get; set; }

        [DataMember(Name = "ipAddressCollection")]
        public IPAddressEntryCollection IPAddressCollection { get; set; }

        [DataMember(Name = "preferableIPAddress")]
        public string PreferableIPAddress { get; set; }
    }
}
