using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    /// <summary>
    /// A MAPI profile of a restore session: its name, whether it is the default one, and the PST files it holds.
    /// </summary>
    [DataContract(Name = "mapiProfile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MapiProfile
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "isDefault")]
        public bool IsDefault { get; set; }

        [DataMember(Name = "pstFiles")]
        public PstFileCollection PstFiles { get; set; }
    }
}
