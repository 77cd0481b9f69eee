namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Moving recovery points older than a period into another repository instead of keeping them.
    /// </summary>
    [DataContract]
    public class RelocateOutdatedSettings
    {
        public RelocateOutdatedSettings()
        {
            RelocationScope = new RetentionDuration();
        }

        /// <summary>
        /// Gets or sets the age after which recovery points are relocated.
        /// </summary>
        [DataMember]
        public RetentionDuration RelocationScope { get; set; }

        [DataMember]
        public Guid TargetRepositoryId { get; set; }

        /// <summary>
        /// The target repository id as text; empty when no target is set.
        /// </summary>
        public string TargetRepositoryIdString
        {
            get { return TargetRepositoryId == Guid.Empty ? string.Empty : TargetRepositoryId.ToString(); }
            set { TargetRepositoryId = string.IsNullOrEmpty(value) ? Guid.Empty : Guid.Parse(value); }
        }
    }
}
