/*
 * Creates the block selector for one export, given whether to copy everything and the token that
 * cancels it.
 */
using System.Threading;

namespace Replay.Core.Contracts.Export
{
    public interface IVolumeBlockExportSelectorFactory
    {
        IVolumeBlockExportSelector Create(bool forceFullExport, CancellationToken cancellationToken);
    }
}
