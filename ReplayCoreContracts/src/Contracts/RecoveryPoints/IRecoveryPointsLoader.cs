namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Threading;
    using Replay.Common.Contracts;

    /// <summary>
    /// Loads the recovery points of one repository into the catalog.
    /// </summary>
    public interface IRecoveryPointsLoader : IDisposable
    {
        /// <summary>
        /// Reads the volume images of the repository, links them into chains and adds them to the catalog;
        /// <paramref name="progressCallback"/> gets the work done and the work to do.
        /// </summary>
        void LoadRecoveryPoints(CancellationToken cancellationToken, ProgressCallback progressCallback);
    }
}
