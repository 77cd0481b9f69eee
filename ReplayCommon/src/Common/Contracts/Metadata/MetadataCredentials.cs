/*
 * Bundles credentials for a machine's metadata: a default set plus sets for Exchange, SQL and
 * Oracle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Sql;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "metadataCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MetadataCredentials : BaseCredentials
    {
        /// <summary>
        /// The class is itself a BaseCredentials, so it holds one credential set besides this
        /// member.
        /// </summary>
        [DataMember(Name = "defaultCredentials")]
        public BaseCredentials DefaultCredentials { get; set; }

        /// <summary>
        /// No Order is given, so DataContractSerializer writes these members in alphabetical order
        /// of name.
        /// </summary>
        [DataMember(Name = "exchangeCredentials")]
        public BaseCredentials ExchangeCredentials { get; set; }

        [DataMember(Name = "sqlCredentials")]
        public SqlCredentials SqlCredentials { get; set; }

        [DataMember(Name = "oracleCredentials")]
        public Replay.Common.Contracts.Metadata.Oracle.OracleCredentials OracleCredentials { get; set; }
    }
}
