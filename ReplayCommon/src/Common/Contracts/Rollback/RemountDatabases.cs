using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Oracle;

namespace Replay.Common.Contracts.Rollback
{
    /// <summary>
    /// The databases on the volumes of a restore that are dismounted before it and mounted again
    /// after it.
    /// </summary>
    [DataContract(Name = "remountDatabases", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemountDatabases
    {
        public RemountDatabases()
        {
            SqlInstances = new SqlInstancesCollection();
            OracleInstances = new OracleInstanceMetadataCredentialsCollection();
        }

        [DataMember(Name = "exchangeServer")]
        public ExchangeServer ExchangeServer { get; set; }

        [DataMember(Name = "sqlInstances")]
        public SqlInstancesCollection SqlInstances { get; set; }

        [DataMember(Name = "oracleInstances")]
        public OracleInstanceMetadataCredentialsCollection OracleInstances { get; set; }

        /// <summary>
        /// True when there is any Exchange store, SQL database or Oracle instance to remount.
        /// </summary>
        public bool HasRemountWork
        {
            get
            {
                bool hasExchange = ExchangeServer != null
                    && ((ExchangeServer.MailStores != null && ExchangeServer.MailStores.Count > 0)
                        || (ExchangeServer.StorageGroups != null && ExchangeServer.StorageGroups.Any(x => x.MailStores != null && x.MailStores.Count > 0)));
                bool hasSql = SqlInstances != null && SqlInstances.Any(x => x.Databases != null && x.Databases.Count > 0);
                bool hasOracle = OracleInstances != null && OracleInstances.Count > 0;
                return hasExchange || hasSql || hasOracle;
            }
        }
    }
}
