using System.Threading;
using Replay.Common.Contracts.Authentication;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.VSphere;
using Replay.Core.Implementation.VSphere.Transfer;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// Opens the connection over which a volume's blocks are read: ESX virtual machines are read
    /// through their virtual disks, every other machine through its agent's block data port.
    /// </summary>
    public class VolumeTransferDataConnectionFactory : IVolumeTransferDataConnectionFactory
    {
        public IVolumeTransferDataConnection Create(IDigestAuthenticatorClient authenticator, string hostName, ushort portNumber, VolumeTransferJobRequest request, CancellationToken cancellationToken)
        {
            if (request.TransferParameters.Agent.GetAgentClient() is IEsxVirtualMachineAgentClientInternal)
            {
                return new EsxVolumeTransferDataConnection(request, cancellationToken);
            }

            return new VolumeTransferDataConnection(authenticator, hostName, portNumber, cancellationToken);
        }
    }
}
