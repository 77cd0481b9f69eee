/*
 * Returns the databases to remount together with the warnings about them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "remountDatabasesResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemountDatabasesResponse
    {
        public RemountDatabasesResponse()
        {
            // The new RemountDatabases fills its SqlInstances and OracleInstances collections but
            // leaves ExchangeServer null, so HasRemountWork is false until something is added.
            RemountDatabases = new RemountDatabases();
            RemountDatabaseWarnings = new RemountDatabaseWarningsCollection();
        }

        [DataMember(Name = "remountDatabases")]
        public RemountDatabases RemountDatabases { get; set; }

        [DataMember(Name = "remountDatabaseWarnings")]
        public RemountDatabaseWarningsCollection RemountDatabaseWarnings { get; set; }
    }
}
