using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// An installed .NET Framework of a machine, from its registry.
    /// </summary>
    [DataContract(Name = "netFrameworkInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NetFrameworkInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "version")]
        public Version Version { get; set; }
    }
}
