using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// The licence of the Core: its group key, the state of the key and what the key allows.
    /// Without a valid key the Core is unlicensed: IsKeySpecifiedAndValid is false and transfers
    /// are refused.
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>
        /// Raised after the group key of the Core was changed.
        /// </summary>
        event EventHandler<LicenseKeyChangedEventArgs> GroupKeyHasBeenChanged;

        /// <summary>
        /// Raised after the privacy policy chosen for the Core was changed.
        /// </summary>
        event EventHandler<PrivacyPolicyChangedEventArgs> PrivacyPolicyChanged;

        /// <summary>
        /// Gets a value indicating whether a licence key is specified and was found valid.
        /// </summary>
        bool IsKeySpecifiedAndValid { get; }

        /// <summary>
        /// Gets a value indicating whether the Core reports to the licence portal.
        /// </summary>
        bool IsPhoneHomeEnable { get; }

        /// <summary>
        /// Gets the id of the licence group of the Core.
        /// </summary>
        Guid GroupId { get; }

        /// <summary>
        /// Gets the id under which the licence portal knows this Core.
        /// </summary>
        Guid CoreGuid { get; }

        /// <summary>
        /// Gets the agents whose ids the licence portal reported as duplicated, each mapped to
        /// the new id it was given.
        /// </summary>
        IDictionary<Guid, Guid> DuplicatedAgentsMap { get; }

        /// <summary>
        /// The licence info of the Core.
        /// </summary>
        CoreLicenseInfo GetCoreLicenseInfo();

        /// <summary>
        /// The licence info of one agent.
        /// </summary>
        AgentLicenseInfo GetAgentLicenseInfo(string agentId);

        /// <summary>
        /// The privacy policy chosen for the Core.
        /// </summary>
        PrivacyPolicy GetPrivacyPolicy();

        /// <summary>
        /// True when the group key given is the group key of this Core.
        /// </summary>
        bool ValidateGroupKey(string groupKey);

        /// <summary>
        /// Validates and applies a new licence (group key or licence file content).
        /// </summary>
        ChangeGroupKeyResponse ChangeGroupKey(string groupKey);

        /// <summary>
        /// True when the licence allows the transfer requested.
        /// </summary>
        bool IsTransferAllowed(TransferRequest request);

        /// <summary>
        /// Takes note of the licence info that a master Core reported for its replication.
        /// </summary>
        void AcknowledgeMasterReplicationLicenseInfo(Guid masterCoreId, ReplicationLicenseInfo replicationLicenseInfo);
    }
}
