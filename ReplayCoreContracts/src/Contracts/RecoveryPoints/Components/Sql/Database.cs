namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata.Sql.Base;

    /// <summary>
    /// A SQL Server database found on a volume image.
    /// </summary>
    [DataContract]
    public class Database : DatabaseBase
    {
    }
}
