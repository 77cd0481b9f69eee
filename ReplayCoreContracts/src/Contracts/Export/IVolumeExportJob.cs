using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// The child job of an export job that shows the export of one volume; the export job feeds it
    /// the progress of that volume.
    /// </summary>
    public interface IVolumeExportJob : IChildBackgroundJob
    {
        VolumeName VolumeName { get; }

        void UpdateJobInfo(BackgroundJobInfo info);
    }
}
