/*
 * Holds a machine's retention setting and inherits the nightly settings from NightlySettings. The
 * setting either follows the default policy or uses the policy carried with it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "agentRetentionPolicy", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentRetentionPolicy : Replay.Core.Contracts.NightlyJobs.NightlySettings
    {
        public AgentRetentionPolicy()
        {
            // A machine follows the Core's retention policy until it is given one of its own.
            UseDefaultPolicy = true;
        }

        /// <summary>
        /// Set to true only by the constructor; the data contract serializer does not run
        /// constructors, so a deserialized object takes this value from the message alone and is
        /// false when the member is absent.
        /// </summary>
        [DataMember(Name = "useDefaultPolicy")]
        public bool UseDefaultPolicy { get; set; }

        /// <summary>
        /// Stays null unless assigned, including while the default policy is in use.
        /// </summary>
        [DataMember(Name = "policy")]
        public RetentionPolicy Policy { get; set; }
    }
}
