using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Foglight
{
    [DataContract(Name = "foglightConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FoglightConfiguration
    {
        [DataMember(Name = "view")]
        public string View { get; set; }

        [DataMember(Name = "mode")]
        public string Mode { get; set; }

        [DataMember(Name = "authenticationToken")]
        public string AuthenticationToken { get; set; }

        [DataMember(Name = "isHttpsScheme")]
        public bool IsHttpsScheme { get; set; }

        [DataMember(Name = "host")]
        public string Host { get; set; }

        [DataMember(Name = "port")]
        public int? Port { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        public static bool IsValid(FoglightConfiguration configuration) { return configuration != null && !string.IsNullOrEmpty(configuration.Host); }
    }
}
