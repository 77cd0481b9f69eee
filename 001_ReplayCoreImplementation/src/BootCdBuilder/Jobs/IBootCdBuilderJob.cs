using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.BootCdBuilder;
using Replay.Core.Implementation.BootCdBuilder.IsoDatabaseManagement;
using Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement;

namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
    /// <summary>
    /// The boot CD build as its child jobs see it (their ParentJob): the request, the working
    /// paths of the Windows PE type and the status writer of the build log.
    /// </summary>
    public interface IBootCdBuilderJob : IParentBackgroundJob
    {
        new BootCdBuilderRequest Request { get; }

        IWorkingPathsProviderFactory WorkingPathsProviderFactory { get; set; }

        IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        IIOFacade IOFacade { get; set; }

        IStatusWriterFactory StatusWriterFactory { get; set; }

        IIsoDatabaseManager IsoDatabaseManager { get; set; }

        IStatusWriter StatusWriter { get; }

        IWorkingPathsProvider WorkingPathsProvider { get; }
    }
}
