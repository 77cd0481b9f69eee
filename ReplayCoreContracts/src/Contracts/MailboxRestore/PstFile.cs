using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    /// <summary>
    /// A PST file: one already in a MAPI profile (Exists, with the id of its message service), or a new one to
    /// create at FilePath.
    /// </summary>
    [DataContract(Name = "pstFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PstFile
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "filePath")]
        public string FilePath { get; set; }

        [DataMember(Name = "exists")]
        public bool Exists { get; set; }
    }
}
