using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer.Queuing.Contracts
{
    /// <summary>
    ///     Must return a clone of the request object
    /// </summary>
    public interface ITransferRequestConverter
    {
        /// <summary>
        ///     Must return a clone of the request object
        /// </summary>
        TransferJobRequest ConvertToTransferJobRequest(TransferRequest transferRequest);
    }
}
