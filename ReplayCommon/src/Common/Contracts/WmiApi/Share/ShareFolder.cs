using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.WmiApi.Share
{
    /// <summary>
    /// A shared folder of a machine, as Win32_Share reports it.
    /// </summary>
    [DataContract(Name = "shareFolder", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ShareFolder
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }
    }
}
