using System;
using System.Linq;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Core.Contracts.Agents
{
    /// <summary>
    /// Conversions of the protected volumes of an agent.
    /// </summary>
    public static class AgentVolumeCollectionExtensions
    {
        /// <summary>
        /// The names of the volumes (GUID name and display name only), in the same order.
        /// </summary>
        public static VolumeNameCollection AsVolumeNames(this AgentVolumeCollection volumes)
        {
            if (volumes == null)
            {
                throw new ArgumentNullException("volumes");
            }

            return new VolumeNameCollection(volumes.Select(volume => new VolumeName(volume.GuidName, volume.DisplayName)));
        }
    }
}
