/*
 * Builds a configuration helper bound to one transfer request.
 */
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
	public interface IConfigReadingHelperFactory
	{
		IConfigReadingHelper CreateFor(TransferRequest request);
	}
}
