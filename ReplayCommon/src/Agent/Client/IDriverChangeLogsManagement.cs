/*
 * Declares three asynchronous calls on an agent's driver change logs: deleting a log file,
 * disabling logging for a volume, and listing the logs. Each returns a Task that callers await,
 * and only the listing yields a value.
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
    public interface IDriverChangeLogsManagement
    {
        /// <summary>
        /// The only method here with two arguments, arg0 and arg1; the other two take a single
        /// string.
        /// </summary>
        Task StartDeleteDriverChangeLogFile(string arg0, string arg1);
        Task StartDisableVolumeLogging(string arg0);
        /// <summary>
        /// Its Task yields a ChangeLogsCollection, written out in full because the DriverChangeLogs
        /// namespace is not among the using directives.
        /// </summary>
        Task<Replay.Agent.Contracts.DriverChangeLogs.ChangeLogsCollection> StartEnumerateDriverChangeLogs(string arg0);
    }
}
