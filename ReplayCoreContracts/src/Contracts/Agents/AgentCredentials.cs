/*
 * Holds credentials for reaching an agent: the user name and password members inherited from
 * BaseCredentials, plus one flag of its own. The copy constructor turns any BaseCredentials into
 * this type, which is the type AgentDescriptor stores in its Credentials member.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Repositories;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.ServiceHost;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "agentCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentCredentials : Replay.Common.Contracts.Metadata.BaseCredentials
    {
        /// <summary>
        /// Needed by serializers and object initializers. Every value starts at its default, with
        /// UseCoreServiceCredentials false.
        /// </summary>
        public AgentCredentials()
        {
        }

        /// <summary>
        /// The same user and password as the given credentials.
        /// </summary>
        public AgentCredentials(Replay.Common.Contracts.Metadata.BaseCredentials credentials)
        {
            // A null argument is accepted and yields empty credentials instead of throwing.
            if (credentials != null)
            {
                // The user name and both password forms are copied exactly as the source holds
                // them. UseCoreServiceCredentials is not copied and stays false, even when the
                // source is an AgentCredentials that had set it.
                UserName = credentials.UserName;
                Password = credentials.Password;
                PasswordDecrypted = credentials.PasswordDecrypted;
                PasswordEncrypted = credentials.PasswordEncrypted;
            }
        }

        /// <summary>
        /// Defaults to false. Nothing in this type reads it, so its effect lies wholly with the
        /// code that consumes these credentials.
        /// </summary>
        [DataMember(Name = "useCoreServiceCredentials")]
        public bool UseCoreServiceCredentials { get; set; }
    }
}
