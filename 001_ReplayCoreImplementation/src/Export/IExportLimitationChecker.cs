/*
 * Declares one void check that takes an int number of exports.
 */
namespace Replay.Core.Implementation.Export
{
    public interface IExportLimitationChecker
    {
        void ThrowIfNumberOfExportsNotAllowed(int numberOfExports);
    }
}
