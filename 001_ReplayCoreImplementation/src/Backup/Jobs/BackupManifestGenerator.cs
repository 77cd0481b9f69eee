/*
 * Builds the BackupManifest that describes an archive: one agent entry per requested agent id,
 * plus backup-wide info and the seed-drive flag. The factory supplies the request and core id, and
 * the caller supplies the volume images and a per-agent work callback. GenerateManifest walks the
 * request's agent ids in order and looks each one up among the known agents. If an id is not
 * found, it builds a remote-agent description instead. The images only affect the info block,
 * through their count and, for seed drives, their date range.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.RecoveryPoints;

namespace Replay.Core.Implementation.Backup.Jobs
{
    public class BackupManifestGenerator : IBackupManifestGenerator
    {
        private readonly BackupJobRequest _request;
        private readonly Guid _coreId;
        private readonly IAgentsProvider _agentsProvider;
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly IAgentNameSelector _agentNameSelector;

        public BackupManifestGenerator(BackupJobRequest request, Guid coreId, IAgentsProvider agentsProvider, ICoreSettingsService coreSettingsService, IAgentNameSelector agentNameSelector)
        {
            _request = request;
            _coreId = coreId;
            _agentsProvider = agentsProvider;
            _coreSettingsService = coreSettingsService;
            this._agentNameSelector = agentNameSelector;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Not a time for refactoring.")]
        public BackupManifest GenerateManifest(IList<IVolumeImageInternal> images, Guid backupId, BackupVersion backupVersion, Func<Guid, ulong> getPerAgentWork)
        {
            var result = new BackupManifest();
            foreach (Guid agentId in _request.AgentIds)
            {
                IAgent agent;
                AgentInfo agentInfo = null;
                ReplicatedBackupAgent replAgent = null;
                // For a known agent, live info is read and its repository locations are verified
                // before any entry is built.
                if (_agentsProvider.AllKnownAgents.TryGetValue(agentId, out agent))
                {
                    agentInfo = agent.GetInfo();
                    // Keeps only the slave cores that the request names; for example, an agent
                    // replicating to cores A and B, with a request listing only B, yields just B.
                    var slaveCoreInfosFiltered = agentInfo.SlaveCoreInfoItems.Where(x => _request.RemoteSlaveCoreIds.Contains(x.Id)).ToList();
                    agent.Repository.VerifyRepositoryLocations();
                    // A replicated entry is built only when all three hold: the agent type is one
                    // of the nine listed, the agent is protected or replicated, and at least one
                    // requested slave core remains. Otherwise replAgent stays null and a plain
                    // BackupAgent is used below.
                    if ((agentInfo.AgentType == AgentType.Virtual || agentInfo.AgentType == AgentType.VirtualMachine || agentInfo.AgentType == AgentType.VirtualCluster
                        || agentInfo.AgentType == AgentType.Physical || agentInfo.AgentType == AgentType.VirtualFileSystem || agentInfo.AgentType == AgentType.VirtualExchange
                        || agentInfo.AgentType == AgentType.VirtualProtectedApplication || agentInfo.AgentType == AgentType.VirtualSqlServer || agentInfo.AgentType == AgentType.VirtualSharePoint)
                        && (agent is IProtectedAgent || agent is IReplicatedAgent) && slaveCoreInfosFiltered.Any())
                    {
                        replAgent = new ReplicatedBackupAgent();
                        foreach (RemoteSlaveCoreInfo slaveCoreInfo in slaveCoreInfosFiltered)
                        {
                            replAgent.SlaveCores.Add(new SlaveCoreInfo
                            {
                                SlaveCoreId = slaveCoreInfo.Id,
                                SlaveCoreHostName = slaveCoreInfo.HostName
                            });
                        }
                    }
                }
                else
                {
                    // Unknown ids become recovery-points-only remote agents, named through the
                    // selector and given a new descriptor rather than a null one.
                    agentInfo = new AgentInfo
                    {
                        RecoveryPointsOnly = true,
                        Id = agentId,
                        DisplayName = _agentNameSelector.SelectAgentDisplayName(agentId),
                        Descriptor = new AgentDescriptor(),
                        AgentType = AgentType.Remote
                    };
                }

                // Whichever entry type was chosen, the shared fields below are filled the same
                // way.
                var backupAgent = replAgent ?? new BackupAgent();

                backupAgent.Id = agentId.ToString();
                backupAgent.DisplayName = agentInfo.DisplayName;
                //this works since we are going to have a BackupAgent instance either way! little weird...
                backupAgent.HostName = agentInfo.Descriptor == null || agentInfo.Descriptor.HostUri == null ? agentInfo.DisplayName : agentInfo.Descriptor.HostUri.Host;
                // The caller's callback is invoked once per requested agent id.
                backupAgent.TotalWork = getPerAgentWork(agentId);
                backupAgent.AgentType = agentInfo.AgentType;
                backupAgent.ParentClusterId = agentInfo.ParentClusterId.ToString();
                backupAgent.ParentAgentId = agentInfo.ParentAgentId.ToString();

                // Entries appear in the manifest in the same order as the request's agent ids.
                result.Agents.Add(backupAgent);
            }
            // Built after all agents, from the same images, id and version that the caller passed
            // in; Segment is a fresh default.
            result.Info = CreateBackupInfo(images, backupId, backupVersion);
            result.Segment = new BackupSegmentInfo();
            result.IsSeedDrive = _request.IsSeedDrive;

            return result;
        }

        private BackupInfo CreateBackupInfo(IList<IVolumeImageInternal> images, Guid backupId, BackupVersion backupVersion)
        {
            var result = new BackupInfo();

            result.CoreId = _coreId;
            result.CoreDisplayName = _coreSettingsService.ReadConfiguration().DisplayName;
            // The host name is the local machine's name, and the creation time is taken in UTC at
            // the moment of generation.
            result.CoreHostName = Environment.MachineName;
            result.CreateDate = DateTime.UtcNow;

            // For seed drives, the range spans the images' earliest to latest creation times;
            // images created at 09:00 and 17:00 give 09:00–17:00. Other backups use the request's
            // dates.
            result.StartDate = _request.IsSeedDrive ? images.Min(x => x.UtcCreatedTimestamp) : _request.StartDate;
            result.EndDate = _request.IsSeedDrive ? images.Max(x => x.UtcCreatedTimestamp) : _request.EndDate;

            result.Id = backupId;
            result.ImageCount = images.Count();
            result.Comments = _request.Comments;
            // Records the version of the assembly that contains this code, not the version of the
            // calling assembly.
            result.CoreVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            result.Origin = BackupOrigin.Recent;
            result.BackupVersion = backupVersion;

            return result;
        }
    }
}
