/*
 * Declares the Oracle calls that UnreachableAgentClient exposes through OracleManagement. Four
 * calls take a single OracleInstanceMetadataCredentials. Two take a collection of them, so several
 * instances are handled in one call. The two truncation calls take untyped object arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using WCFClientBase;
using Replay.Agent.Contracts.Transfer;
using Replay.Agent.Contracts.Pairing;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Rollback;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.ServiceHost;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Repositories;

namespace Replay.Agent.Client
{
    public interface IOracleManagement
    {
        void DisableBackupModeForOracleDatabase(OracleInstanceMetadataCredentials arg0);
        void OpenDatabasesAfterRestore(OracleInstanceMetadataCredentialsCollection arg0);
        void OpenOracleDatabase(OracleInstanceMetadataCredentials arg0);
        void ShutdownOracleInstances(OracleInstanceMetadataCredentialsCollection arg0);
        /// <summary>
        /// This is the only call here that returns a Task. The others return void or a result
        /// directly.
        /// </summary>
        Task StartOracleInstanceService(OracleInstanceMetadataCredentials arg0);
        void TruncateLogs(object arg0);
        /// <summary>
        /// Differs from TruncateLogs by a leading string argument. The signature gives nothing to
        /// say what that string holds.
        /// </summary>
        void TruncateLogsForInstance(string arg0, object arg1);
        EnableArchiveLogModeOnDatabaseResult SwitchOracleDatabaseToArchiveLogMode(OracleInstanceMetadataCredentials arg0);
    }
}
