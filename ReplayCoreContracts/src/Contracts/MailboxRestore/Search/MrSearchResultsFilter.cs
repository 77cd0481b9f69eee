/*
 * Names the search results to read back: those of the search job SearchJobId run against the
 * opened database DatabaseId.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Search
{
    [DataContract(Name = "mrSearchResultsFilter", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrSearchResultsFilter
    {
        [DataMember(Name = "databaseId")]
        public Guid DatabaseId { get; set; }

        [DataMember(Name = "searchJobId")]
        public Guid SearchJobId { get; set; }
    }
}
