using System.Linq;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Core.Contracts.Agents
{
    /// <summary>
    /// The volumes of a machine's protection as plain volume names.
    /// </summary>
    public static class AgentVolumeCollectionExtensions
    {
        public static VolumeNameCollection AsVolumeNames(this AgentVolumeCollection volumes)
        {
            return volumes == null
                ? new VolumeNameCollection()
                : new VolumeNameCollection(volumes.Select(volume => new VolumeName(volume.GuidName, volume.DisplayName)));
        }
    }
}
