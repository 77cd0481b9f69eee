namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A SQL Server instance found on a volume image.
    /// </summary>
    [DataContract]
    public class Instance
    {
        public Instance()
        {
            Databases = new DatabaseCollection();
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DatabaseCollection Databases { get; set; }
    }
}
