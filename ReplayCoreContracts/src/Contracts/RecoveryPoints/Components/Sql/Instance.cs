namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata.Sql.Base;

    /// <summary>
    /// A SQL Server instance found on a volume image.
    /// </summary>
    [DataContract]
    public class Instance : InstanceBase
    {
        public Instance()
        {
            Databases = new DatabaseCollection();
        }

        [DataMember]
        public DatabaseCollection Databases { get; set; }

        [DataMember]
        public string VersionNumber { get; set; }
    }
}
