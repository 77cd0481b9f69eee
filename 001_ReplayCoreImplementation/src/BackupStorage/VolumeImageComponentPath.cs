/*
 * Describes one component of a volume image in an archive: its paths, the core and incremental
 * index it belongs to, the backup version, and whether it is complete.
 */
using System;
using Replay.Core.Contracts.Backup;

namespace Replay.Core.Implementation.BackupStorage
{
    public class VolumeImageComponentPath
    {
        #region Public Properties

        public BackupVersion BackupVersion { get; set; }

        public Guid CoreId { get; set; }

        public Guid Id { get; set; }

        public UInt32 IncrementalIndex { get; set; }

        public String Path { get; set; }

        public String DataPath { get; set; }

        public String IndexPath { get; set; }

        public Boolean IsComplete { get; set; }

        public VolumeImageComponentPath()
        {
        }
        #endregion Public Properties
    }
}
