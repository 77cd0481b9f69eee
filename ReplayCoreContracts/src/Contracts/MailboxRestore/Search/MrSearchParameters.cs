using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Search
{
    [DataContract(Name = "mrSearchParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrSearchParameters
    {
        /// <summary>
        /// The text searched for in the items of the opened database.
        /// </summary>
        [DataMember(Name = "searchQuery")]
        public string SearchQuery { get; set; }
    }
}
