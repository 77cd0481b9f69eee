using System.Collections.Generic;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Represents an entity that uses volume images.
    /// </summary>
    public interface IVolumeImagesUser
    {
        /// <summary>
        /// Gets the ids of the volume images the entity intends to use.
        /// </summary>
        /// <value>
        /// The ids of the volume images the entity intends to use.
        /// </value>
        IEnumerable<string> UsedVolumeImagesIds { get; }
    }
}
