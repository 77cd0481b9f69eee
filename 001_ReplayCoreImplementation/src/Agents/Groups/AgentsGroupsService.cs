using System;
using Replay.Core.Contracts.Agents.Groups;
using Replay.Logging;

namespace Replay.Core.Implementation.Agents.Groups
{
    /// <summary>
    /// Adds and removes groups of machines; the backup group of an attached archive (or of a
    /// backup-type repository) takes the repository's id and name.
    /// </summary>
    public class AgentsGroupsService : IAgentsGroupsService
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly AgentsGroupsStorage _groupsStorage;

        public AgentsGroupsService(AgentsGroupsStorage groupsStorage)
        {
            _groupsStorage = groupsStorage;
        }

        public IAgentsGroupsStorage GroupsStorage
        {
            get { return _groupsStorage; }
        }

        /// <summary>
        /// Adding a group whose id is stored already keeps one group, under the new name (the
        /// recovery points of a repository are loaded again on every start).
        /// </summary>
        public IAgentsGroup AddBackupGroup(Guid groupId, string groupName)
        {
            Logger.Debug("Adding the backup group {0} '{1}'.", groupId, groupName);
            return _groupsStorage.AddOrUpdate(new AgentsGroupConfiguration
            {
                Id = groupId,
                Name = groupName,
                Type = AgentsGroupType.Backup
            });
        }

        public void RemoveGroup(IAgentsGroup group)
        {
            if (group == null)
            {
                throw new ArgumentNullException(nameof(group));
            }

            _groupsStorage.Remove(group.Id);
        }
    }
}
