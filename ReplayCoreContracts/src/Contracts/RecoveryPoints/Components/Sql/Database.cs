namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A SQL Server database found on a volume image.
    /// </summary>
    [DataContract]
    public class Database
    {
        [DataMember]
        public string Name { get; set; }
    }
}
