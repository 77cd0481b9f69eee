/*
 * One node of a folder tree: an id, a message count that may be null, an estimated count that
 * always has a value, and subfolders as a plain List that nests to any depth.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "mrFolder", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrFolder
    {
        [DataMember(Name = "folderId")]
        public string FolderId { get; set; }

        [DataMember(Name = "messageCount")]
        public int? MessageCount { get; set; }

        [DataMember(Name = "estimatedMessageCount")]
        public int EstimatedMessageCount { get; set; }

        [DataMember(Name = "subfolders")]
        public List<MrFolder> Subfolders { get; set; }
    }
}
