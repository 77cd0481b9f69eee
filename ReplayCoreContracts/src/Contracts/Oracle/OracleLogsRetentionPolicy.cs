/*
 * Says how long archive logs are kept as a quantity of a unit. For example, Weeks with Quantity 2
 * means two weeks, and a new policy is zero days.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle
{
    [DataContract(Name = "oracleLogsRetentionPolicy", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleLogsRetentionPolicy
    {
        [DataMember(Name = "unit")]
        public RetentionUnit Unit { get; set; }

        [DataMember(Name = "quantity")]
        public int Quantity { get; set; }
    }
}
