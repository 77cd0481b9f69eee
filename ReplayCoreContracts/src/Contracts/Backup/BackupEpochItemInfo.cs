using System;

namespace Replay.Core.Contracts.Backup
{
    /// <summary>
    /// One epoch of a volume of a machine in an archive, wherever its parts lie. Two infos of the
    /// same core, machine, volume and epoch are equal.
    /// </summary>
    public class BackupEpochItemInfo : IEquatable<BackupEpochItemInfo>
    {
        public Guid CoreId { get; set; }

        public Guid AgentId { get; set; }

        public Guid TevoGuid { get; set; }

        public uint EpochNumber { get; set; }

        public bool Equals(BackupEpochItemInfo other)
        {
            return other != null && CoreId == other.CoreId && AgentId == other.AgentId && TevoGuid == other.TevoGuid && EpochNumber == other.EpochNumber;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BackupEpochItemInfo);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = CoreId.GetHashCode();
                hash = (hash * 397) ^ AgentId.GetHashCode();
                hash = (hash * 397) ^ TevoGuid.GetHashCode();
                return (hash * 397) ^ (int)EpochNumber;
            }
        }
    }
}
