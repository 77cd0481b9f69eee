using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "mapiProfile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MapiProfile
    {
        [DataMember(Name = "profileName")]
        public string ProfileName { get; set; }

        [DataMember(Name = "isDefaultProfile")]
        public bool IsDefaultProfile { get; set; }

        [DataMember(Name = "pstFiles")]
        public List<string> PstFiles { get; set; }
    }
}
