/*
 * Builds the volume transfer job request for one transfer group item.
 */
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
    public interface IVolumeTransferJobRequestFactory
    {
        VolumeTransferJobRequest Create(TransferGroupItem transferGroupItem);
    }
}
