/*
 * Lets a Hyper-V protected agent check whether its protected volumes keep virtual disk files on a
 * UNC share served by a given SMB server agent. It also removes such SMB server agents from
 * protection once no other VM or cluster agent still uses them. DeleteRelatedSmbServersFor
 * collects the SMB server ids from the given volumes. It then asks every other Hyper-V VM and
 * cluster agent, through HasVolumesLocatedOnRemoteServer, whether it still depends on each server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Agents;
using Replay.Logging;

namespace Replay.Core.Implementation.HyperV.Agents
{
  public abstract class BaseHyperVAgent : ProtectedAgent
  {
    protected BaseHyperVAgent(Guid agentId)
      : base(agentId)
    {
    }

    protected BaseHyperVAgent(Guid agentId, IAgentClient agentClient, MachineFlags machineFlags)
      : base(agentId, agentClient, machineFlags)
    {
    }

    public bool HasVolumesLocatedOnRemoteServer(Guid smbServerAgentId)
    {
      AgentProtectionGroupConfigurationCollection protectionGroups = Configuration.OfProtection.Get().ProtectionGroups;
      // True if any volume in any protection group has a UNC virtual disk path whose host mapping
      // names the given server; volumes with null VolumeFiles are skipped.
      return protectionGroups.Any(pg => pg.VolumeNames.Any(vn => vn.VolumeFiles != null && vn.VolumeFiles.Any(vf => Path.IsUncPath(vf.VirtualDiskPath) && vf.FileToHostMapping.Any(hm => hm.AgentId == smbServerAgentId))));
    }

    protected void DeleteRelatedSmbServersFor(IEnumerable<AgentVolume> volumes)
    {
      IEnumerable<HyperVServerFileIdInfo> serverFileIdInfos = volumes.Where(vn => vn.VolumeFiles != null).SelectMany(vn => vn.VolumeFiles.Where(vf => Path.IsUncPath(vf.VirtualDiskPath)).SelectMany(vf => vf.FileToHostMapping.Select(hm => hm)));
      // The agent itself is excluded by Id, so its own configuration does not keep a server in
      // use.
      IEnumerable<Guid> allAgentIdsForDeletion = serverFileIdInfos.Where(hm => !AgentsProvider.HyperVVirtualMachineAgents.Values.Any(agent => agent.Id != Id && agent.HasVolumesLocatedOnRemoteServer(hm.AgentId))
                                                                               && !AgentsProvider.HyperVClusterAgents.Values.Any(agent => agent.Id != Id && agent.HasVolumesLocatedOnRemoteServer(hm.AgentId))).Select(hm => hm.AgentId);

      foreach (Guid agentId in allAgentIdsForDeletion.Distinct())
      {
        IProtectedAgent agentToDelete;
        // Servers that are no longer registered, or that lack the
        // DeleteSMBServerWhenAllUsingVMDeleted flag, are left in place.
        if (AgentsProvider.ProtectedAgents.TryGetValue(agentId, out agentToDelete) && agentToDelete.MachineFlags.HasFlag(MachineFlags.DeleteSMBServerWhenAllUsingVMDeleted))
        {
          _logger.Info(string.Format(CultureInfo.InvariantCulture, "Delete Smb server '{0}' from protection on Delete '{1}' machine action.", agentToDelete.DisplayName, DisplayName));
          agentToDelete.Delete(false, false);
        }
      }
    }
    private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
  }
}
