namespace Replay.Core.Implementation.Backup
{
    using System;
    using Replay.Core.Implementation.RecoveryPoints;

    /// <summary>
    /// The machine an image is archived under: the agent id its metadata was taken from, so that
    /// copies of one machine's images held by several agents (a replicated copy and the original)
    /// go into the archive as one machine.
    /// </summary>
    public static class ArchiveVolumeImageExtensions
    {
        public static Guid GetAgentIdForArchive(this IVolumeImageInternal image)
        {
            return image.Metadata.AgentId;
        }
    }
}
