/*
 * Gathers every area limit of an edition together with the ProductAlias used in limit messages.
 * IVersionLimitationManager exposes it and passes it with VersionLimitationsChanged. After
 * construction, each area object has Enabled false, zero numbers and false permissions, so every
 * IsEnabled reads false until a value is set.
 */
using System.Runtime.Serialization;
using Replay.Core.Contracts.Limitation.RepositoriesLimitations;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// What the edition of the product in use limits, and the name under which it shows itself in
    /// the messages of those limits.
    /// </summary>
    [DataContract(Name = "versionLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VersionLimitations
    {
        /// <summary>
        /// Fills every area so callers can read nested members without null checks.
        /// DataContractSerializer does not run this constructor when it deserializes, so an area
        /// that is absent from the incoming data stays null. ProductAlias is never set here and
        /// starts as null.
        /// </summary>
        public VersionLimitations()
        {
            ProtectionLimitations = new ProtectionLimitations();
            // Written with the full name because the enclosing namespace RepositoriesLimitations
            // has the same name as the class inside it.
            RepositoriesLimitations = new RepositoriesLimitations.RepositoriesLimitations();
            AttachabilityLimitations = new AttachabilityLimitations();
            MountabilityLimitations = new MountabilityLimitations();
            ReplicationLimitations = new ReplicationLimitations();
            RollupLimitations = new RollupLimitations();
            ArchiveLimitations = new ArchiveLimitations();
            TransferLimitations = new TransferLimitations();
            VirtualStandbyLimitations = new VirtualStandbyLimitations();
            EncryptionKeyLimitations = new EncryptionKeyLimitations();
            LogTruncationLimitations = new LogTruncationLimitations();
        }

        [DataMember(Name = "productAlias")]
        public string ProductAlias { get; set; }

        [DataMember(Name = "protectionLimitations")]
        public ProtectionLimitations ProtectionLimitations { get; set; }

        /// <summary>
        /// The type is qualified for the same reason, since the property shares the name
        /// RepositoriesLimitations.
        /// </summary>
        [DataMember(Name = "repositoriesLimitations")]
        public RepositoriesLimitations.RepositoriesLimitations RepositoriesLimitations { get; set; }

        [DataMember(Name = "attachabilityLimitations")]
        public AttachabilityLimitations AttachabilityLimitations { get; set; }

        [DataMember(Name = "mountabilityLimitations")]
        public MountabilityLimitations MountabilityLimitations { get; set; }

        [DataMember(Name = "replicationLimitations")]
        public ReplicationLimitations ReplicationLimitations { get; set; }

        [DataMember(Name = "rollupLimitations")]
        public RollupLimitations RollupLimitations { get; set; }

        [DataMember(Name = "archiveLimitations")]
        public ArchiveLimitations ArchiveLimitations { get; set; }

        [DataMember(Name = "transferLimitations")]
        public TransferLimitations TransferLimitations { get; set; }

        /// <summary>
        /// VirtualStandbyLimitations caps the number of agents, not the number of standby machines
        /// themselves.
        /// </summary>
        [DataMember(Name = "virtualStandbyLimitations")]
        public VirtualStandbyLimitations VirtualStandbyLimitations { get; set; }

        [DataMember(Name = "encryptionKeyLimitations")]
        public EncryptionKeyLimitations EncryptionKeyLimitations { get; set; }

        [DataMember(Name = "logTruncationLimitations")]
        public LogTruncationLimitations LogTruncationLimitations { get; set; }
    }
}
