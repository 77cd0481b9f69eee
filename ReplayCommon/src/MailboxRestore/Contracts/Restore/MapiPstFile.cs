using System;
using System.Runtime.Serialization;

namespace MailboxRestore.Contracts.Restore
{
    /// <summary>
    /// A PST file of a MAPI profile: the message service that holds it, its display name and path.
    /// </summary>
    [DataContract(Name = "MapiPstFile", Namespace = "http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Restore")]
    public class MapiPstFile
    {
        [DataMember]
        public Guid MessageServiceUid { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string FilePath { get; set; }

        [DataMember]
        public bool Exists { get; set; }
    }
}
