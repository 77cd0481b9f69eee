/*
 * Data contract serialized as getSearchResultsResponse, the reply type for reading mailbox search
 * results.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Search
{
    [DataContract(Name = "getSearchResultsResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class GetSearchResultsResponse
    {
    }
}
