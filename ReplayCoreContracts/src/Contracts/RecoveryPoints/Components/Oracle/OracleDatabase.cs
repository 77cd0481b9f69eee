namespace Replay.Core.Contracts.RecoveryPoints.Components.Oracle
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// An Oracle database found on a volume image.
    /// </summary>
    [DataContract]
    public class OracleDatabase
    {
        [DataMember]
        public string DatabaseId { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
