/*
 * The concrete SQL database contract; it adds no members and takes all of them from DatabaseBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Sql
{
    [DataContract(Name = "database", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Database : Base.DatabaseBase
    {
    }
}
