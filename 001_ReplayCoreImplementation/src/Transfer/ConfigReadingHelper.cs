/*
 * Answers questions about the protection settings of one transfer request's agent, reading the
 * agent's current protection configuration from the agents provider on every call instead of
 * caching it.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
    public class ConfigReadingHelper : IConfigReadingHelper
    {
        private readonly TransferRequest _request;
        private readonly IAgentsProvider _agentsProvider;

        public ConfigReadingHelper(TransferRequest request, IAgentsProvider agentsProvider)
        {
            _request = request;
            _agentsProvider = agentsProvider;
        }

        public bool IsForPaused()
        {
            AgentProtectionConfiguration protectionConfiguration = SelectProtectionConfiguration();
            // Needs both the IsPaused flag and a pause type other than NotPaused, so a paused flag
            // with NotPaused counts as not paused.
            return protectionConfiguration.IsPaused && protectionConfiguration.PauseConfiguration.PauseType != ProtectionPauseType.NotPaused;
        }

        public bool IsForUntilTimePaused()
        {
            AgentProtectionConfiguration protectionConfiguration = SelectProtectionConfiguration();
            return IsForPaused() && protectionConfiguration.PauseConfiguration.PauseType == ProtectionPauseType.UntilTimePaused;
        }

        public AgentProtectionGroupConfiguration SelectProtectionGroupConfig()
        {
            var configuration = _agentsProvider.ProtectedAgents[_request.AgentId].Configuration.OfProtection.Get();

            // Groups match by set equality, which ignores order and duplicates: volumes [A, B, A]
            // match a group listing [B, A]. First throws InvalidOperationException when no group
            // matches.
            HashSet<VolumeName> actualVolumes = new HashSet<VolumeName>(_request.VolumeNames);
            return configuration.ProtectionGroups.First(pg => actualVolumes.SetEquals(pg.VolumeNames));
        }

        public AgentProtectionStorageConfiguration SelectStorageConfiguration()
        {
            return _agentsProvider.ProtectedAgents[_request.AgentId].Configuration.OfProtection.Get().StorageConfiguration;
        }

        public AgentProtectionConfiguration SelectProtectionConfiguration()
        {
            return _agentsProvider.ProtectedAgents[_request.AgentId].Configuration.OfProtection.Get();
        }
    }
}
