namespace Replay.Core.Contracts.RecoveryPoints.Components.Exchange
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// An Exchange mail store found on a volume image.
    /// </summary>
    [DataContract]
    public class MailStore
    {
        [DataMember]
        public string Name { get; set; }
    }
}
