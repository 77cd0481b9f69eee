/*
 * Selects folder items by an open database's id and a search job's id.
 * GetFilteredMrFolderItemsByPage takes it together with a page size and a page number.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "mrFolderItemFilter", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrFolderItemFilter
    {
        [DataMember(Name = "databaseId")]
        public Guid DatabaseId { get; set; }

        [DataMember(Name = "searchJobId")]
        public Guid SearchJobId { get; set; }
    }
}
