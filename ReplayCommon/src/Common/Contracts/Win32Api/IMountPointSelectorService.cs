namespace Replay.Common.Contracts.Win32Api
{
    using System.Collections.Generic;

    using Replay.Common.Contracts.Metadata.Storage;

    /// <summary>
    /// Finds the volume mount point a local path lies on.
    /// </summary>
    public interface IMountPointSelectorService
    {
        /// <summary>
        /// The volumes of this machine that have a mount point.
        /// </summary>
        IEnumerable<Volume> GetVolumesWithMountPoints();

        /// <summary>
        /// The longest mount point of the volumes given (of this machine's when null) that the path lies under;
        /// null when there is none.
        /// </summary>
        string GetMountPointForPath(string path, IEnumerable<Volume> volumesWithMountPoints);
    }
}
