/*
 * Collects, for one driver volume and epoch, the image's backup summary and the paths of its
 * components; VolumePaths starts empty and can be filled but not replaced.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackupStorage;

namespace Replay.Core.Implementation.BackupStorage
{
    public class VolumeImageBackupInfo
    {
        #region Public Methods

        public VolumeImageBackupInfo()
        {
            VolumePaths = new List<VolumeImageComponentPath>();
        }

        #endregion Public Methods

        #region Public Properties

        public Guid DriverVolumeId { get; set; }

        public UInt32 EpochNumber { get; set; }

        public VolumeImageBackupSummary VolumeImageBackupSummary { get; set; }
        public IList<VolumeImageComponentPath> VolumePaths { get; private set; }

        #endregion Public Properties
    }
}
