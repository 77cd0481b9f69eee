using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// The background job of one export.
    /// </summary>
    public interface IExportJob : IParentBackgroundJob
    {
        ExportJobRequest Request { get; }

        /// <summary>The ids of the volume images the export reads (they must not be deleted meanwhile).</summary>
        IEnumerable<string> UsedVolumeImagesIds { get; }
    }
}
