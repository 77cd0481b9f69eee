using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MailboxRestore.Contracts.Restore
{
    /// <summary>
    /// A MAPI profile of the user a restore server runs as, with the PST files (message services) in it.
    /// </summary>
    [DataContract(Name = "MapiProfile", Namespace = "http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Restore")]
    public class MapiProfile
    {
        public MapiProfile()
        {
            PstFiles = new List<MapiPstFile>();
        }

        [DataMember]
        public string ProfileName { get; set; }

        [DataMember]
        public bool IsDefaultProfile { get; set; }

        [DataMember]
        public List<MapiPstFile> PstFiles { get; set; }
    }
}
