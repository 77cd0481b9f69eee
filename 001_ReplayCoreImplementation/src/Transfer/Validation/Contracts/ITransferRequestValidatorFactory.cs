/*
 * Creates a ValidatorBase from the Contracts.Validation namespace for the given transfer request.
 */
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Transfer.Validation.Contracts
{
    public interface ITransferRequestValidatorFactory
    {
        // ReSharper disable once UnusedParameter.Global
        ValidatorBase CreateValidator(TransferRequest request);
    }
}
