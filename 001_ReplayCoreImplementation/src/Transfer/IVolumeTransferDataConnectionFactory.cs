/*
 * Opens a data connection for one volume transfer job to a host and port, authenticated through a
 * digest client and cancellable by the token.
 */
using System.Threading;

using Replay.Common.Contracts.Authentication;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
    public interface IVolumeTransferDataConnectionFactory
    {
        IVolumeTransferDataConnection Create(IDigestAuthenticatorClient authenticator, string hostName, ushort portNumber, VolumeTransferJobRequest request, CancellationToken cancellationToken);
    }
}
