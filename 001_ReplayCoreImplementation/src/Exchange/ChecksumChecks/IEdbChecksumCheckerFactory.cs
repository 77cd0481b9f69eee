/*
 * Declares a parameterless factory that returns an IEdbChecksumChecker.
 */
namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    public interface IEdbChecksumCheckerFactory
    {
        IEdbChecksumChecker Create();
    }
}
