/*
 * Holds the stored cloud accounts in a list and finds one by id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.Metadata;

namespace Replay.Core.Contracts.Cloud
{
    [Serializable]
    [DataContract(Name = "cloudServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudServiceConfiguration
    {
        [DataMember(Name = "accounts")]
        public List<CloudAccount> Accounts { get; set; }
        
        public CloudServiceConfiguration()
        {
            // DataContractSerializer skips this constructor, and a caller can also set Accounts to
            // null, which is why the lookup below checks for null.
            Accounts = new List<CloudAccount>();
        }

        /// <summary>
        /// The account with the given id, or null.
        /// </summary>
        public CloudAccount GetAccountById(Guid accountId)
        {
            // Find returns the first match, so if ids are duplicated only the earliest account is
            // returned, and it returns null when nothing matches.
            return Accounts == null ? null : Accounts.Find(account => account.AccountId == accountId);
        }
    }
}
