/*
 * Background job request for a text search over one opened mailbox database, carrying the database
 * id and the search parameters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.MailboxRestore.Search
{
    [DataContract(Name = "mrSearchJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class MrSearchJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// The opened database the search runs over.
        /// </summary>
        [DataMember(Name = "databaseId")]
        public Guid DatabaseId { get; set; }

        [DataMember(Name = "searchParameters")]
        public MrSearchParameters SearchParameters { get; set; }
    }
}
