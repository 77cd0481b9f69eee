/*
 * Builds one block selector per export call, passing along whether the export must be full and the
 * token that cancels it.
 */
using System.Threading;
using Replay.Core.Contracts.Export;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// Gives the block selector of one export.
    /// </summary>
    public class VolumeBlockExportSelectorFactory : IVolumeBlockExportSelectorFactory
    {
        public IVolumeBlockExportSelector Create(bool forceFullExport, CancellationToken cancellationToken)
        {
            // Each call makes a new selector; the factory holds no state of its own.
            return new VolumeBlockExportSelector(forceFullExport, cancellationToken);
        }
    }
}
