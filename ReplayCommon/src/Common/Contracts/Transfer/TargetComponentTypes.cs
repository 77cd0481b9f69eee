/*
 * Flag set of application components a target holds; None is 0, Exchange 1 and Sql 2, so Exchange
 * | Sql is 3.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Transfer
{
    [DataContract(Name = "targetComponentTypes", Namespace = "http://ralridor.com/management/api/2010/05")]
    [Flags]
    public enum TargetComponentTypes
    {
        [EnumMember]
        None,

        [EnumMember]
        Exchange,

        [EnumMember]
        Sql
    }
}
