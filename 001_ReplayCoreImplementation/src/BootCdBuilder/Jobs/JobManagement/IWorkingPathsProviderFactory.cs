/*
 * Declares choosing a working paths provider by Windows PE type.
 */
using Replay.Core.Contracts.BootCdBuilder;

namespace Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement
{
    public interface IWorkingPathsProviderFactory
    {
        IWorkingPathsProvider Create(WindowsPeType windowsPeType);
    }
}
