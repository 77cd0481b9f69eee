/*
 * Chooses the transfer agent client to use for a transfer group item.
 */
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.Transfer
{
	public interface ITransferAgentClientSelector
	{
		ITransferAgentClient GetTransferAgentClient(TransferGroupItem transferGroupItem);
	}
}
