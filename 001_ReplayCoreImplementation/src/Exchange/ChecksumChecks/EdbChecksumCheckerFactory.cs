/*
 * Returns a new, independent EdbChecksumChecker on every call to Create.
 */
using Replay.Core.Contracts.Exchange.ChecksumChecks;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
	public class EdbChecksumCheckerFactory : IEdbChecksumCheckerFactory
	{
		public IEdbChecksumChecker Create()
		{
			return new EdbChecksumChecker();
		}
	}
}
