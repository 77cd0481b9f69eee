/*
 * Holds Core-wide settings as one data contract: names and paths, upgrade flags, two shutdown
 * states, and client and connection timeouts. It has no constructor, so a new object has null
 * strings, false flags, Clean states, a null ClientTimeoutSettings and a zero
 * connection-verification timeout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Settings
{
    /// <summary>
    /// Every member has an explicit camelCase name, so C# properties can be renamed freely.
    /// Changing a Name string changes what is written and breaks reading of data written before.
    /// </summary>
    [DataContract(Name = "coreSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CoreSettings
    {
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "installPath")]
        public string InstallPath { get; set; }

        [DataMember(Name = "allowCsvfsProtection")]
        public bool AllowCsvfsProtection { get; set; }

        [DataMember(Name = "enableHttpTracking")]
        public bool EnableHttpTracking { get; set; }

        [DataMember(Name = "repairAgentsAfterCertificatesUpgrade")]
        public bool RepairAgentsAfterCertificatesUpgrade { get; set; }

        [DataMember(Name = "runRepositoryIntegrityCheckAfterUpgrade")]
        public bool RunRepositoryIntegrityCheckAfterUpgrade { get; set; }

        /// <summary>
        /// Both this member and DirtyShutdown use the same enum but are separate values; nothing
        /// here keeps them in step.
        /// </summary>
        [DataMember(Name = "lastShutdownState")]
        public CoreDirtyShutdownState LastShutdownState { get; set; }

        [DataMember(Name = "dirtyShutdown")]
        public CoreDirtyShutdownState DirtyShutdown { get; set; }

        /// <summary>
        /// Written fully qualified although WCFClientBase is also imported.
        /// </summary>
        [DataMember(Name = "clientTimeoutSettings")]
        public WCFClientBase.ClientTimeoutSettings ClientTimeoutSettings { get; set; }

        [DataMember(Name = "protectedMachineConnectVerificationTimeout")]
        public TimeSpan ProtectedMachineConnectVerificationTimeout { get; set; }
    }
}
