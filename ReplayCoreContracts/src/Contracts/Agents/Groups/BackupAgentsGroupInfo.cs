/*
 * Extends the serialized group description with a repository status.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.Agents.Groups
{
    /// <summary>
    /// Listed as a known type on AgentsGroupInfo and inherits its constructor, so Agents starts
    /// empty here as well.
    /// </summary>
    [DataContract(Name = "backupAgentsGroupInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupAgentsGroupInfo : AgentsGroupInfo
    {
        [DataMember(Name = "repositoryStatus")]
        public RepositoryStatus RepositoryStatus { get; set; }
    }
}
